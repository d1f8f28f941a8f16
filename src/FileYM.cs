/*
 * Loads a YM chip-music file into a flat buffer of 16-byte register frames and fills a MusicInfo
 * with its header data. read copies the whole reader into memory. If the data starts with an LHA
 * level-0 "-lh5-" header, read checks the header checksum and sizes and unpacks the payload with
 * LZH. It then parses the YM3, YM4, YM5 or YM6 layout, and ReadAllFrames regroups register-major
 * data into per-frame rows. Failures set minfo.error_string and return false.
 */
using System;
using System.Text;
using System.IO;

class FileYM
{
    public bool read(ref BinaryReader br, ref Byte[] output, ref MusicInfo minfo)
    {
        minfo.clear();

        byte[] fileData = new byte[br.BaseStream.Length];
        try
        {
            int len = (int)br.BaseStream.Length;

            br.Read(fileData, 0, len);
            br.Close();
            MemoryStream ms = new MemoryStream(fileData);

            LZH_Header LzH_Header = new LZH_Header();

            LzH_Header.Method = new byte[5];

            // LHA level-0 layout: byte 0 is the header size, byte 1 its checksum, bytes 2 to 6 the
            // method tag, then little-endian sizes, timestamp and attribute.
            LzH_Header.HSize = (Byte)ms.ReadByte();
            LzH_Header.ChkSum = (Byte)ms.ReadByte();
            LzH_Header.Method = ms.ReadBytes(ms.Position, 5);

            if (LzH_Header.Method[0] == (byte)'-' && LzH_Header.Method[1] == (byte)'l' && LzH_Header.Method[2] == (byte)'h'
                   && LzH_Header.Method[3] == (byte)'5' && LzH_Header.Method[4] == (byte)'-')
            {
                minfo.packed = true;
                LzH_Header.CompSize = ms.ReadUInt(ms.Position);
                LzH_Header.UCompSize = ms.ReadUInt(ms.Position);
                LzH_Header.Dos_DT = ms.ReadUInt(ms.Position);
                LzH_Header.Attr = ms.ReadUShort(ms.Position);
                LzH_Header.FileNameLen = ms.ReadByte(ms.Position);

                // The level byte sits at absolute offset 20, which is also the high byte of the
                // two-byte Attr read above.
                LzH_Header.Level = ms.ReadByte(20);
                ushort ch = 0;

                // Only the low 8 bits of the sum are compared, e.g. a sum of 0x1234 must match a
                // ChkSum of 0x34.
                for (int i = 0; i < LzH_Header.HSize; i++)
                {
                    ch += ms.ReadByte(2 + i);    // plus 2 for LzH_Header.HSize & LzH_Header.ChkSum
                }
                ms.Close();
                if (LzH_Header.ChkSum != (byte)(ch & 0xFF))
                {
                    minfo.error_string = "Packed YM file has wrong archiver header!";
                    return false;
                }
                if (LzH_Header.Level != 0)
                {
                    minfo.error_string = "LHARC Header Level > 0 is not supported!";
                    return false;
                }
                // Compressed data starts at HSize + 2, so CompSize may not exceed the bytes after
                // the header, and UCompSize must fit in one array.
                if (LzH_Header.CompSize > fileData.Length - (LzH_Header.HSize + 2) || LzH_Header.UCompSize > Array.MaxLength)
                {
                    minfo.error_string = "Packed YM file has wrong archiver header!";
                    return false;
                }
                LZH lzh = new();
                byte[] unpackedData = new byte[(int)LzH_Header.UCompSize];

                if (!lzh.LzUnpack(ref fileData, LzH_Header.HSize + 2, (int)LzH_Header.CompSize, ref unpackedData, (int)LzH_Header.UCompSize))
                {
                    minfo.error_string = "Sorry, but YM file unpacked incorrectly!";
                }
                ms = new MemoryStream(unpackedData);
            }
            ms.Position = 0;

            ASCIIEncoding asciiEncoding = new ASCIIEncoding();
            minfo.FileType = asciiEncoding.GetString(ms.ReadBytes(ms.Position, 3));
            // Skips the fourth byte of the four-byte file tag.
            ms.Position += 1;

            if (minfo.FileType != "YM6" && minfo.FileType != "YM5" &&
                minfo.FileType != "YM4" && minfo.FileType != "YM3")
            {
                minfo.error_string = "Unknown YM filetype!" + "\r\n" + "\r\n" + "This player only can play YM versions 3, 4, 5 and 6!";
                ms.Close();
                return false;
            }
            if (minfo.FileType == "YM3")
            {
                // YM3 has no further header: the rest is 14-byte frames, e.g. a 1404-byte file
                // gives (1404 - 4) / 14 = 100 frames.
                minfo.frameCount = (int)Math.Max(0L, ms.Length - 4) / 14;   // 14 bytes per frame
                output = ReadAllFrames(ms, minfo.frameCount, 14);

                minfo.frate = 50;
                minfo.loopFrame = 0;
            }
            else
            {
                String str = asciiEncoding.GetString(ms.ReadBytes(ms.Position, 8));
                if (str != "LeOnArD!")
                {
                    minfo.error_string = "Wrong YM file!";
                    ms.Close();
                    return false;
                }

                // Header numbers are stored big-endian, so each little-endian stream read is
                // byte-swapped.
                minfo.frameCount = (int)StreamWriterExtensions.SwapByteOrder(ms.ReadUInt(ms.Position));
                minfo.songattr = (int)StreamWriterExtensions.SwapByteOrder(ms.ReadUInt(ms.Position));
                minfo.dsamples = StreamWriterExtensions.SwapByteOrder(ms.ReadUShort(ms.Position));

                if (minfo.FileType == "YM4")
                {
                    minfo.frate = 50;
                    minfo.loopFrame = 0;
                }
                else
                {
                    minfo.freq = StreamWriterExtensions.SwapByteOrder(ms.ReadUInt(ms.Position));
                    minfo.frate = StreamWriterExtensions.SwapByteOrder(ms.ReadUShort(ms.Position));
                    minfo.loopFrame = (int)StreamWriterExtensions.SwapByteOrder(ms.ReadUInt(ms.Position));
                    // YM5 and YM6 add frequency, frame rate, loop frame and a count of extra
                    // header bytes that are skipped unread.
                    int dataSkip = StreamWriterExtensions.SwapByteOrder(ms.ReadUShort(ms.Position));

                    ms.Position += dataSkip;
                }

                if (minfo.dsamples > 0)
                {
                    // Each digidrum sample is prefixed by its big-endian length and skipped whole,
                    // so the stream lands on the title.
                    for (int i = 0; i < minfo.dsamples; i++)
                    {
                        uint skipSize = StreamWriterExtensions.SwapByteOrder(ms.ReadUInt(ms.Position));
                        ms.Position += skipSize;
                    }
                }
                minfo.Title = StreamWriterExtensions.ReadNullTerminationString(ms, asciiEncoding);
                minfo.Artist = StreamWriterExtensions.ReadNullTerminationString(ms, asciiEncoding);
                minfo.Comments = StreamWriterExtensions.ReadNullTerminationString(ms, asciiEncoding);

                // A frame count that is negative or exceeds the remaining bytes is replaced by
                // remaining / 16, keeping the frame reads inside the data.
                long availableFrames = Math.Max(0L, ms.Length - ms.Position) / 16;
                if (minfo.frameCount < 0 || minfo.frameCount > availableFrames)
                    minfo.frameCount = (int)availableFrames;

                // With attribute bit 0 set the frames go through ReadAllFrames; otherwise they are
                // read as 16 contiguous bytes each.
                if ((minfo.songattr & 0x01) == 0x01)
                {
                    output = ReadAllFrames(ms, minfo.frameCount, 16);
                }
                else
                {
                    output = new byte[minfo.frameCount * 16];
                    output = ms.ReadBytes(ms.Position, minfo.frameCount * 16);
                }
            }
            ms.Close();
        }
        catch (IOException)
        {
            minfo.error_string = "I/O Error!";
            return false;
        }
        return true;
    }
    public bool write(ref BinaryWriter bw, ref Byte[] output, ref MusicInfo minfo)
    {
        return true;
    }
    /// <summary>
    /// Byte j of frame i comes from index rows * j + i, e.g. with 3 frames the register-0 bytes at
    /// 0, 1 and 2 land at 0, 16 and 32. The output always has 16 bytes per frame; with framesize
    /// 14, columns 14 and 15 stay zero.
    /// </summary>
    private byte[] ReadAllFrames(MemoryStream reader, int frameCount, int framesize)
    {
        int size = 16 * frameCount;
        int rows = size / 16;
        byte[] dataStripped = new Byte[size];
        byte[] dataNormalized = new Byte[size];
        dataStripped = reader.ReadBytes(reader.Position, size);

        for (int j = 0; j < framesize; j++)
        {
            int rowStart = 0;
            rowStart = rows * j;
            for (int i = 0; i < rows; i++)
            {
                byte recordEntry = dataStripped[i + rowStart];
                dataNormalized[(16 * i) + j] = recordEntry;
            }
        }

        return dataNormalized;
    }
}
