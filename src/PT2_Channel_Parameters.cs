/// <summary>
/// Holds one channel's playback state, including separate glissando and portamento values and
/// flags, as public fields. As a struct it is copied on assignment and defaults to all zero and
/// false.
/// </summary>
internal struct PT2_Channel_Parameters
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
    public byte Addition_To_Noise;
    /// <summary>
    /// Both values are signed bytes, limited to -128 through 127.
    /// </summary>
    public sbyte Glissando_Value;
    public sbyte Portamento_Value;
    public int Note_Skip_Counter;
    public int Ton_Delta;
    public int Current_Port_Sliding;
    public int Current_Glis_Sliding;
    public bool Envelope_Enabled;
    public bool Enabled;
    public bool Ornament_Enabled;
    public bool Glissando;
    public bool Portamento;
}
