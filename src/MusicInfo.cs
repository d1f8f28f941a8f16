/// <summary>
/// Carries a loaded tune's text tags, timing, frame counts and last error message between format
/// readers and their caller. clear resets most fields to empty strings, zero or false, and the
/// constructor calls it so the strings start non-null.
/// </summary>
public class MusicInfo
{
    public string FileType;
    public string Title;
    public string Artist;
    public string Comments;
    public string Prog;
    public string Editor;
    public string additional;
    public int year;
    public byte stereo;
    public bool packed;
    public int frameCount;
    public int songattr;
    public uint freq;
    public int loopFrame;
    public ushort dsamples, frate, chiptype;
    public string error_string;
    public bool filled;
    public bool epsg;
    public byte version;
    public uint epsg_tacts;
    public byte songs;
    public bool patterninfo;

    public void clear()
    {
        additional = FileType = Title = Artist = Comments = Prog = Editor = "";
        stereo = 0;
        freq = 0;
        loopFrame =  frameCount = songattr =  year = dsamples = frate = chiptype = 0;
        error_string = "";
        filled = epsg = false;
        songs = 0;
        patterninfo = false;
        version = 0;
    }

    public MusicInfo()
    {
        clear();
    }

}
