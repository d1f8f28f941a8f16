/// <summary>
/// Header fields of one LZH archive entry. Method is an array and stays null until it is assigned.
/// </summary>
internal struct LZH_Header
{
    public byte HSize;
    public byte ChkSum;
    public byte[] Method;
    public uint CompSize;
    public uint UCompSize;
    public uint Dos_DT;
    public ushort Attr;
    public byte FileNameLen;
    public byte Level;
}
