/// <summary>
/// Holds one channel's playback state as plain public fields, with the sample position, loop
/// position and lengths stored as bytes. As a struct it is copied on assignment.
/// </summary>
internal struct STC_Channel_Parameters
{
    public ushort Address_In_Pattern;
    public ushort SamplePointer;
    public ushort OrnamentPointer;
    public ushort Ton;
    public byte Amplitude;
    public byte Note;
    public byte Number_Of_Notes_To_Skip;
    public byte Position_In_Sample;
    public byte Sample_Loop_Position;
    public byte Sample_Loop_Length;
    public byte Sample_Current_Length;
    public int Note_Skip_Counter;
    public bool Envelope_Enabled;
    public bool Ornament_Enabled;
    public bool Enabled;
}
