/*
 * Builds in memory a small four-channel S3M module with one looping square-wave sample and two
 * 64-row patterns. The header, order list, parapointers, instrument, patterns and sample sit at
 * 16-byte aligned offsets that are computed before anything is written.
 */
using System.Text;

namespace AuraHost.Tests;

/// <summary>A 4-channel S3M whose order list a "---" marker splits into two sub-songs.</summary>
internal static class TestModules
{
    /// <summary>
    /// One 256-byte cycle of unsigned samples, four at hi then four at lo, repeating every 8.
    /// </summary>
    private static byte[] Square(byte hi, byte lo) { var s = new byte[256]; for (int i = 0; i < 256; i++) s[i] = (i & 7) < 4 ? hi : lo; return s; }
    private static void Name(BinaryWriter w, string text, int size) { var b = new byte[size]; Encoding.ASCII.GetBytes(text).CopyTo(b, 0); w.Write(b); }

    /// <summary>
    /// Packs at most one note per row, since rows key the dictionary; 0x60 flags note, instrument
    /// and volume, and 0x80 adds a command byte and its info byte.
    /// </summary>
    private static byte[] S3mPattern(Dictionary<int, (int Ch, int Note, int Cmd, int Info)> notes)
    {
        var d = new List<byte>();
        for (int row = 0; row < 64; row++)
        {
            if (notes.TryGetValue(row, out var n))
            {
                d.AddRange(new[] { (byte)(n.Ch | 0x60 | (n.Cmd != 0 ? 0x80 : 0)), (byte)n.Note, (byte)1, (byte)64 }); // note+ins, vol
                if (n.Cmd != 0) d.AddRange(new[] { (byte)n.Cmd, (byte)n.Info });
            }
            d.Add(0);                                                                                   // end of row
        }
        // The two-byte length prefix counts itself, and zero padding then rounds the pattern up to
        // a 16-byte paragraph so the next offset can be stored in paragraphs.
        int len = d.Count + 2; d.InsertRange(0, new[] { (byte)len, (byte)(len >> 8) });
        while (d.Count % 16 != 0) d.Add(0);
        return d.ToArray();
    }

    internal static byte[] S3m()
    {
        byte[] orders = { 0, 0xFF, 1, 0xFF };                                                            // "---" splits: 2 subsongs
        byte[] p0 = S3mPattern(new() { [0] = (0, 0x40, 0, 0), [16] = (1, 0x44, 0, 0), [32] = (2, 0x47, 0, 0), [48] = (3, 0x50, 0, 0) });
        byte[] p1 = S3mPattern(new() { [0] = (0, 0x50, 1, 3), [32] = (1, 0x47, 0, 0) });                 // Axx speed 3: half length
        // With 4 orders the instrument goes at (96 + 4 + 6 + 15) / 16 * 16 = 112, past the header,
        // the orders and three 2-byte parapointers; the first pattern follows its 80-byte header
        // at 192.
        int insOff = (96 + orders.Length + 6 + 15) / 16 * 16, p0Off = insOff + 80, p1Off = p0Off + p0.Length, smpOff = p1Off + p1.Length;
        var ms = new MemoryStream(); var w = new BinaryWriter(ms);
        Name(w, "AURA TEST S3M", 28); w.Write(new byte[] { 0x1A, 16, 0, 0 });
        foreach (short v in new short[] { (short)orders.Length, 1, 2, 0, 0x1320, 2 }) w.Write(v);       // ordnum insnum patnum flags cwt ffi
        w.Write(Encoding.ASCII.GetBytes("SCRM")); w.Write(new byte[] { 64, 6, 125, 0x80 | 48, 0, 0 }); w.Write(new byte[10]);
        w.Write(new byte[] { 0, 8, 1, 9 }); for (int i = 0; i < 28; i++) w.Write((byte)255);             // channels L R L R
        w.Write(orders); w.Write((short)(insOff / 16)); w.Write((short)(p0Off / 16)); w.Write((short)(p1Off / 16));
        w.Write(new byte[insOff - ms.Length]);
        // The sample offset is stored in paragraphs, split into a high byte and a low word.
        w.Write((byte)1); Name(w, "square", 12); w.Write((byte)(smpOff >> 20)); w.Write((short)(smpOff >> 4));
        w.Write(256); w.Write(0); w.Write(256); w.Write(new byte[] { 64, 0, 0, 1 }); w.Write(8363); w.Write(new byte[12]);
        Name(w, "square", 28); w.Write(Encoding.ASCII.GetBytes("SCRS"));
        w.Write(p0); w.Write(p1); w.Write(Square(0xC0, 0x40));                                           // unsigned 8-bit samples
        return ms.ToArray();
    }
}
