/// <summary>
/// Holds one channel's playback state as public fields. For both sample and ornament it keeps a
/// pointer, a length, a loop position and a current position, alongside several accumulators and
/// int slide values. As a struct it is copied on assignment, and a default instance is all zero and
/// false.
/// </summary>
internal struct FTC_Channel_Parameters
{
    public ushort Address_In_Pattern;
    public ushort OrnamentPointer;
    public ushort SamplePointer;
    public ushort Envelope_Accumulator;
    public ushort Envelope;
    public ushort Ton;
    public byte Ornament_Length;
    public byte Loop_Ornament_Position;
    public byte Position_In_Ornament;
    public byte Sample_Length;
    public byte Loop_Sample_Position;
    public byte Position_In_Sample;
    public byte Sample_Noise_Accumulator;
    public byte Noise_Accumulator;
    public byte Note_Accumulator;
    public byte Ton_Slide_Direction;
    public byte Volume;
    public byte Noise;
    public byte Amplitude;
    public byte Previous_Note;
    public byte Note;
    public int Note_Skip_Counter;
    public int Volume_Slide;
    public int Addition_To_Ton;
    public int Ton_Slide_Step;
    public int Ton_Slide_Step1;
    public int Current_Ton_Sliding;
    public int Ton_Accumulator;
    public bool Envelope_Enabled;
    public bool Sample_Enabled;
}
