/// <summary>
/// Holds one channel's playback state as public fields with no behaviour: 16-bit pattern, ornament
/// and sample pointers and a tone, int counters and adjustments, byte positions and volumes, and
/// seven flags. As a struct it is copied on assignment, and a default instance is all zero and
/// false.
/// </summary>
internal struct PSC_Channel_Parameters
{
    public byte num;
    public ushort Address_In_Pattern;
    public ushort OrnamentPointer;
    public ushort SamplePointer;
    public ushort Ton;
    public int Note;
    public int Note_Skip_Counter;
    public int Addition_To_Ton;
    public int Current_Ton_Sliding;
    public int Volume_Counter;
    public int Volume_Counter_Init;
    public int Tone_Adj;
    public int Noise_Adj;
    public byte Init_Vol;
    public byte Volume;
    public byte Amplitude;
    public byte Position_In_Sample;
    public byte Loop_Sample_Position;
    public byte Position_In_Ornament;
    public byte Loop_Ornament_Position;
    public bool Enabled;
    public bool Ornament_Enabled;
    public bool Envelope_Enabled;
    public bool Gliss;
    public bool Ton_Slide_Enabled;
    public bool Break_Ornament_Loop;
    public bool Break_Sample_Loop;
}
