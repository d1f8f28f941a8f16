/// <summary>
/// Plain per-channel state struct. A default instance has zero numbers, false flags and a null
/// Stek.
/// </summary>
internal struct FXM_Channel_Parameters
{
    public ushort Address_In_Pattern;
    public ushort Point_In_Sample;
    public ushort SamplePointer;
    public ushort Point_In_Ornament;
    public ushort OrnamentPointer;
    public ushort Ton;
    public ushort PrevAddr;
    public byte FXM_Mixer;
    public byte Volume;
    public byte Amplitude;
    public int Transposit;
    public int Note_Skip_Counter;
    public int Sample_Tik_Counter;
    public int Note;
    public bool b0e;
    public bool b1e;
    public bool b2e;
    public bool b3e;
    public bool finished;
    /// <summary>
    /// This field is an array reference, so copying the struct makes the copies share one array.
    /// </summary>
    public ushort[] Stek;
}
