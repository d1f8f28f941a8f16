/// <summary>
/// Holds one channel's playback state as plain public fields. As a struct it is copied on
/// assignment, so edits made to a copy do not reach the original.
/// </summary>
internal struct FLS_Channel_Parameters
{
    public ushort Address_In_Pattern;
    public ushort OrnamentPointer;
    public ushort SamplePointer;
    public ushort Ton;
    public byte Sample_Length;
    public byte Loop_Sample_Position;
    public byte Position_In_Sample;
    public byte Amplitude;
    public byte Number_Of_Notes_To_Skip;
    public byte Note;
    public int Note_Skip_Counter;
    public int Sample_Tik_Counter;
    public bool Envelope_Enabled;
    public bool Ornament_Enabled;
}
