/// <summary>
/// Holds one channel's playback state as public fields, mostly bytes for sample and ornament
/// positions. Being a struct, it is copied on assignment and defaults to all zero and false.
/// </summary>
internal struct GTR_Channel_Parameters
{
    public ushort OrnamentPointer;
    public ushort SamplePointer;
    public ushort Address_In_Pattern;
    public ushort Ton;
    public byte Position_In_Sample;
    public byte Loop_Sample_Position;
    public byte Sample_Length;
    public byte Position_In_Ornament;
    public byte Loop_Ornament_Position;
    public byte Ornament_Length;
    public byte Volume;
    public byte Note;
    public byte Amplitude;
    public bool Envelope_Enabled;
    public bool Enabled;
    public int Note_Skip_Counter;
    public int position;
}
