/// <summary>
/// Holds one channel's playback state as plain public fields. Being a struct, it is copied on
/// assignment and starts out all zero and false.
/// </summary>
internal struct PT1_Channel_Parameters
{
    public ushort Address_In_Pattern;
    public ushort OrnamentPointer;
    public ushort SamplePointer;
    public ushort Ton;
    public byte Number_Of_Notes_To_Skip;
    public byte Volume;
    public byte Loop_Sample_Position;
    public byte Position_In_Sample;
    public byte Sample_Length;
    public byte Amplitude;
    public byte Note;
    public int Note_Skip_Counter;
    public bool Envelope_Enabled;
    public bool Enabled;
    public bool Ornament_Enabled;
}
