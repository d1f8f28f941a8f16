/// <summary>
/// Holds one channel's playback state as public fields. Glissando is a signed byte and
/// Current_Ton_Sliding a signed 16-bit value, so both can go negative. As a struct it is copied on
/// assignment.
/// </summary>
internal struct STP_Channel_Parameters
{
    public ushort OrnamentPointer;
    public ushort SamplePointer;
    public ushort Address_In_Pattern;
    public ushort Ton;
    public byte Position_In_Ornament;
    public byte Loop_Ornament_Position;
    public byte Ornament_Length;
    public byte Position_In_Sample;
    public byte Loop_Sample_Position;
    public byte Sample_Length;
    public byte Volume;
    public byte Number_Of_Notes_To_Skip;
    public byte Note;
    public byte Amplitude;
    public bool Envelope_Enabled;
    public bool Enabled;
    public bool Ornament_Enabled;
    public sbyte Glissando;
    public short Current_Ton_Sliding;
    public int Note_Skip_Counter;
    public byte Num;
}
