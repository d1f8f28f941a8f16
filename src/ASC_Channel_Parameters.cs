/// <summary>
/// Holds one channel's playback state as public fields with no behaviour of its own. Being a
/// struct, it is copied on assignment, so a change made to a copy does not reach the original.
/// </summary>
internal struct ASC_Channel_Parameters
{
    public ushort Initial_Point_In_Sample;
    public ushort Point_In_Sample;
    public ushort Loop_Point_In_Sample;
    public ushort Initial_Point_In_Ornament;
    public ushort Point_In_Ornament;
    public ushort Loop_Point_In_Ornament;
    public ushort Address_In_Pattern;
    public ushort Ton;
    public byte Note;
    public byte Number_Of_Notes_To_Skip;
    public byte Volume;
    public byte Amplitude;
    public byte Amplitude_Delay;
    public byte Amplitude_Delay_Counter;
    public int Current_Ton_Sliding;
    public int Substruction_for_Ton_Sliding;
    public int Ton_Sliding_Counter;
    public int Addition_To_Note;
    public int Ton_Deviation;
    /// <summary>
    /// These three are signed bytes, limited to -128 through 127.
    /// </summary>
    public sbyte Note_Skip_Counter;
    public sbyte Addition_To_Amplitude;
    public sbyte Current_Noise;
    public sbyte Initial_Noise;
    public bool Envelope_Enabled;
    public bool Sound_Enabled;
    public bool Sample_Finished;
    public bool Break_Sample_Loop;
}
