/// <summary>
/// Holds one channel's playback state as public fields: seven 16-bit, four byte and five int fields
/// plus nine flags. As a struct it is copied on assignment and defaults to all zero and false.
/// </summary>
internal struct SQT_Channel_Parameters
{
    public ushort Address_In_Pattern;
    public ushort SamplePointer;
    public ushort Point_In_Sample;
    public ushort OrnamentPointer;
    public ushort Point_In_Ornament;
    public ushort Ton;
    public ushort ix27;
    public byte Volume;
    public byte Amplitude;
    public byte Note;
    public byte ix21;
    public int Ton_Slide_Step;
    public int Current_Ton_Sliding;
    public int Sample_Tik_Counter;
    public int Ornament_Tik_Counter;
    public int Transposit;
    public bool Enabled;
    public bool Envelope_Enabled;
    public bool Ornament_Enabled;
    public bool Gliss;
    public bool MixNoise;
    public bool MixTon;
    public bool b4ix0;
    public bool b6ix0;
    public bool b7ix0;
}
