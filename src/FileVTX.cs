/*
 * Reads a VTX file into 16-byte register frames: read checks the first two bytes against four
 * accepted type values, copies the header fields and null-terminated strings into minfo, then
 * unpacks the remaining bytes with LzUnpack. The unpacked data holds 14 bytes per frame, stored
 * register by register, and ReadAllFrames transposes it into one 16-byte row per frame. Two of the
 * accepted types carry an extra year field and three more strings.
 */
using System.Linq;
using System.IO;
using System.Text;

/* VTX is AY chip dump. */

class FileVTX
{
    public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo  minfo)
    {

        minfo.clear();


        try
        {
            int fileLength;
            fileLength = (int)br.BaseStream.Length;

            minfo.chiptype = br.ReadUInt16(); // YM/AY

            if (minfo.chiptype != 22849&& minfo.chiptype != 19801 && minfo.chiptype != 31073 && minfo.chiptype != 28025)
            {
                minfo.error_string = "Wrong VTX file!";
                br.Close();
                return false;
            }

            // Stereo mode
            minfo.stereo = br.ReadByte();
            // Only the low 3 bits of the stereo byte are kept.
            minfo.stereo = (byte)(minfo.stereo & 7);

            // Loop frame
            ushort restartIndex = br.ReadUInt16();
            minfo.loopFrame = restartIndex;

            // Clockrate
            minfo.freq = br.ReadUInt32();

            // Player frame rate
            minfo.frate = br.ReadByte();

            // Creation year
                
            if (minfo.chiptype == 31073 || minfo.chiptype == 28025)
            {
                minfo.year = br.ReadUInt16();
            }

            // Uncompressed data size
            uint unpackedSize = br.ReadUInt32();

            // Rejects sizes whose frame count times 16 would overflow an int, since ReadAllFrames
            // allocates 16 bytes per frame.
            if (unpackedSize / 14 > int.MaxValue / 16)
            {
                minfo.error_string = "Wrong VTX file!";
                br.Close();
                return false;
            }


            System.Text.ASCIIEncoding asci = new System.Text.ASCIIEncoding();
            minfo.Title = ReadNullTerminationString(br, asci);
            minfo.Artist =  ReadNullTerminationString(br, asci);

            if (minfo.chiptype == 31073 || minfo.chiptype == 28025)
            {
                minfo.Prog = ReadNullTerminationString(br, asci);
                minfo.Editor = ReadNullTerminationString(br, asci);
                minfo.Comments = ReadNullTerminationString(br, asci);
            }

            // Everything after the strings counts as packed data.
            int packedSize = (int)(fileLength - br.BaseStream.Position);
            byte[] packedData = new byte[packedSize];

            packedData = br.ReadBytes(packedSize);

            br.Close();

            // Frame count is the unpacked size divided by 14, rounded down.
            minfo.frameCount = (int)(unpackedSize / 14);

            output = new byte[unpackedSize];

            LZH tmp_lzh = new LZH();
            if (!tmp_lzh.LzUnpack(ref packedData, 0, packedSize, ref output, (int)unpackedSize))
            {
                minfo.error_string = "Sorry, but song data unpacked incorrectly!";
            }

            MemoryStream tmp_m = new MemoryStream(output);
            output = ReadAllFrames(tmp_m, minfo.frameCount, 14);

            tmp_m.Close();
        }
        catch (IOException)
        {
            minfo.error_string = "I/O Error!";
            return false;
        }

        return true;
   }

    public bool write(ref BinaryWriter bw, ref byte[] output, ref MusicInfo  minfo)
    {
        return true;
    }

    /// <summary>
    /// Input holds every frame's register 0, then every register 1, and so on; this rewrites it
    /// frame after frame. With 3 frames, register 2 of frame 1 comes from byte 3 * 2 + 1 = 7 and
    /// lands at 16 * 1 + 2 = 18. With framesize 14, slots 14 and 15 of each row stay 0.
    /// </summary>
    private byte[] ReadAllFrames(MemoryStream reader, int frameCount, int framesize)
    {
        int totalLength = 16 * frameCount;

        int rowPerFrame = (totalLength / 16);

        byte[] tmp = new byte[totalLength];
        byte[] tune = new byte[totalLength];

        tmp = reader.ReadBytes(reader.Position, totalLength);
                
        for (int i = 0; i < framesize; i++)
        {

            int toneFrameNumber = rowPerFrame * i;
            for (int j = 0; j < rowPerFrame; j++)
            {
                byte currentRow = tmp[j + toneFrameNumber];
                tune[(16 * j)+i] = currentRow;
            }
        }
        return tune;
    }

#region Auxiliary methods

    /// <summary>
    /// Reverses byte order: 0x12345678 becomes 0x78563412, and the ushort overload turns 0x1234
    /// into 0x3412.
    /// </summary>
    private static uint SwapByteOrder(uint valueToSwap)
    {
        return ((0XFF & (valueToSwap >> 24)) | (0xFF00 & (valueToSwap >> 8)) | (0xFF0000 & (valueToSwap << 8)) | (0xFF000000 & (valueToSwap << 24)));
    }

    private static ushort SwapByteOrder(ushort valueToSwap)
    {
        ushort _tmVal = valueToSwap;
        return ((ushort)((0xFF & (_tmVal >> 8)) | (0xFF00 & (_tmVal << 8))));
    }

    /// <summary>
    /// Reads one byte at a time until a zero byte or the stream end, decoding each byte separately;
    /// the terminating zero is consumed but not added.
    /// </summary>
    private static string ReadNullTerminationString (BinaryReader reader, Encoding encoding)
    {
        byte[] buff = new byte[1];
        StringBuilder str = new StringBuilder();
        while ((buff[0] = reader.ReadByte()) > 0 && reader.BaseStream.Position < reader.BaseStream.Length)
        {
            str.Append(encoding.GetString(buff));
        }
        return str.ToString();
    }

    private static string ReadNullTerminationString (MemoryStream reader, Encoding encoding)
    {
        byte[] buff = new byte[1];
        StringBuilder str = new StringBuilder();
        while ((buff[0] = (byte)reader.ReadByte()) > 0 && reader.Position < reader.Length)
        {
            str.Append(encoding.GetString(buff));
        }
        return str.ToString();
    }

#endregion
}
