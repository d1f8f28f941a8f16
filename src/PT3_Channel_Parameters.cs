/// <summary>
/// Holds one channel's playback state as public fields that mix bytes, ints and signed 16-bit
/// shorts. As a struct it is copied on assignment, and a default instance is all zero and false.
/// </summary>
internal struct PT3_Channel_Parameters
{
    public ushort Address_In_Pattern;
    public ushort OrnamentPointer;
    public ushort SamplePointer;
    public ushort Ton;
    public byte Loop_Ornament_Position;
    public byte Ornament_Length;
    public byte Position_In_Ornament;
    public byte Loop_Sample_Position;
    public byte Sample_Length;
    public byte Position_In_Sample;
    public byte Volume;
    public byte Number_Of_Notes_To_Skip;
    public byte Note;
    public byte Slide_To_Note;
    public byte Amplitude;
    public byte Prev_Note;
    public byte Current_Noise_Sliding;
    public bool Envelope_Enabled;
    public bool Enabled;
    public bool Portamento;
    public bool Finished;
    public int Current_Amplitude_Sliding;
    public int Ton_Slide_Count;
    public int Current_OnOff;
    public int OnOff_Delay;
    public int OffOn_Delay;
    public int Ton_Slide_Delay;
    public int Ton_Delta;
    public int Note_Skip_Counter;
    /// <summary>
    /// These four fields are shorts, so storing int arithmetic in them needs a cast. In an
    /// unchecked context that cast wraps any value outside -32768 to 32767.
    /// </summary>
    public short Ton_Accumulator;
    public short Current_Ton_Sliding;
    public short Current_Envelope_Sliding;
    public short Ton_Slide_Step;
}
