/*
 * Plays an STC module one frame per loop pass and records each frame as 16 register bytes in
 * output. read loads the file into the static buffer and checks the header pointers; whenever the
 * delay counter expires, channel A may move to the next position, and each channel whose skip
 * counter runs out has its pattern bytes decoded by STC_PatternInterpreter. Every frame
 * STC_GetRegisters turns each channel's current sample entry into tone, amplitude and mixer bits,
 * which read packs into regz. All player state is static, shared by every instance and set up
 * again by each call to read.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

class FileSTC {
    private static byte[] buffer;
    /// <summary>
    /// Frames left until the next row; starting at 1 makes the very first frame decode a row.
    /// </summary>
    private static byte DelayCounter;
    private static byte position;
    private static byte pattern;
    private static ushort patterns_ptr;
    private static ushort ornaments_ptr;
    private static ushort samples_ptr;
    private static sbyte Transposition;
    private static int flength;
    private static int CurrentPosition;
    private static byte[] regz = null;
    /// <summary>
    /// Tone values for notes 0 to 95; the note is clamped to that range before indexing.
    /// </summary>
    private static ushort[] ST_Table = new ushort[] {
        3832, 3600, 3424, 3200, 3032, 2856, 2696, 2544, 2400, 2272, 2136, 2016,
        1916, 1800, 1712, 1600, 1516, 1428, 1348, 1272, 1200, 1136, 1068, 1008,
        958, 900, 856, 800, 758, 714, 674, 636, 600, 568, 534, 504,
        479, 450, 428, 400, 379, 357, 337, 318, 300, 284, 267, 252,
        239, 225, 214, 200, 189, 178, 168, 159, 150, 142, 133, 126,
        119, 112, 107, 100, 94, 89, 84, 79, 75, 71, 66, 63,
        59, 56, 53, 50, 47, 44, 42, 39, 37, 35, 33, 31,
        29, 28, 26, 25, 23, 22, 21, 19, 18, 17, 16, 15 };

    /// <summary>
    /// Returns false with minfo.error_string set on I/O failure, a short file, bad header pointers
    /// or an out-of-range read while playing; on success output holds minfo.frameCount 16-byte
    /// frames followed by unused zero bytes.
    /// </summary>
    public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
    {
        STC_Channel_Parameters Channel_A = default(STC_Channel_Parameters);
        STC_Channel_Parameters Channel_B = default(STC_Channel_Parameters);
        STC_Channel_Parameters Channel_C = default(STC_Channel_Parameters);
        regz = new byte[16];
        minfo.clear();

        try
        {
            flength = (int)br.BaseStream.Length;
            buffer = new byte[flength];
            br.Read(buffer, 0, flength);
            br.Close();

        }
        catch (IOException)
        {
            minfo.error_string = "I/O Error!";
            return false;
        }

        minfo.loopFrame = 0;

        // 126 is the first sample offset, 27, plus one 99-byte sample record.
        if (flength < 126)
        {
            minfo.error_string = "Wrong STC file!";
            return false;
        }

        Encoding _ascii = Encoding.Default;
        minfo.Comments = _ascii.GetString(buffer, 7, 18);

        Regex changeit = new Regex(@"[\0-\30]+");
        minfo.Comments = changeit.Replace(minfo.Comments, "");
        changeit = new Regex(" *$");
        minfo.Comments = changeit.Replace(minfo.Comments, "");
        changeit = new Regex("^ *");
        minfo.Comments = changeit.Replace(minfo.Comments, "");
        changeit = new Regex(" {2,}");
        minfo.Comments = changeit.Replace(minfo.Comments, " ");

        output = new byte[4096];



        DelayCounter = 1;
        CurrentPosition = -1;
        int FrameCounter = 0;
        byte STC_DelayCounter = buffer[0];

        // Header: tempo at 0, then 16-bit pointers to positions, ornaments and patterns, text at 7
        // to 24, and samples from the fixed offset 27.
        ushort PositionPointer = BitConverter.ToUInt16(buffer, 1);
        ornaments_ptr = BitConverter.ToUInt16(buffer, 3);
        patterns_ptr = BitConverter.ToUInt16(buffer, 5);
        samples_ptr = 27;

        if (PositionPointer >= flength || patterns_ptr - ornaments_ptr <= 0 || ornaments_ptr >= flength || patterns_ptr >= flength)
        {
            minfo.error_string = "Wrong STC file structure!";
            return false;
        }

        try
        {
            for (; ; )
            {
                // Slot 13 stays 255 unless an envelope command writes it during this frame.
                regz[13] = 255;

                byte TempMixer;
                // With a tempo byte of 3, rows are decoded on frames 1, 4, 7 and so on.
                if (--DelayCounter == 0)
                {
                    DelayCounter = STC_DelayCounter;
                    position++;


                    // Only channel A detects the pattern end, so B and C switch patterns together
                    // with it.
                    if (--Channel_A.Note_Skip_Counter < 0)
                    {
                        if (CurrentPosition == -1 || buffer[Channel_A.Address_In_Pattern] == 255 || position > 63)
                        {
                            // The count byte holds the last index to play and is compared before
                            // the increment: with 2, positions 0 to 2 play and the next attempt
                            // exits before that frame is stored.
                            if (CurrentPosition++ == buffer[PositionPointer])
                            {
                                break;
                            }
                            position = 0;
                            pattern = buffer[PositionPointer + 1 + CurrentPosition * 2];
                            Transposition = (sbyte)buffer[PositionPointer + 2 + CurrentPosition * 2];
                            int PositionOfPattern = 0;
                            // Pattern records are 7 bytes: a number, then the A, B and C
                            // addresses. The search is unbounded, so an unmatched number runs off
                            // the buffer into the range handler.
                            while (buffer[patterns_ptr + 7 * PositionOfPattern] != pattern)
                            {
                                PositionOfPattern++;
                            }
                            Channel_A.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + 7 * PositionOfPattern + 1);
                            Channel_B.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + 7 * PositionOfPattern + 3);
                            Channel_C.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + 7 * PositionOfPattern + 5);
                        }

                        STC_PatternInterpreter(ref Channel_A);
                    }
                    if (--Channel_B.Note_Skip_Counter < 0)
                    {
                        STC_PatternInterpreter(ref Channel_B);
                    }
                    if (--Channel_C.Note_Skip_Counter < 0)
                    {
                        STC_PatternInterpreter(ref Channel_C);
                    }
                }
                TempMixer = 0;
                // Order matters: each call ORs flags into bits 6 and 3 and then shifts right, so
                // A's flags end in bits 0 and 3, B's in 1 and 4, C's in 2 and 5.
                STC_GetRegisters(ref Channel_A, ref TempMixer);
                STC_GetRegisters(ref Channel_B, ref TempMixer);
                STC_GetRegisters(ref Channel_C, ref TempMixer);

                regz[0] = (byte)Channel_A.Ton;
                regz[1] = (byte)((Channel_A.Ton >> 8) & 15);
                regz[2] = (byte)Channel_B.Ton;
                regz[3] = (byte)((Channel_B.Ton >> 8) & 15);
                regz[4] = (byte)Channel_C.Ton;
                regz[5] = (byte)((Channel_C.Ton >> 8) & 15);
                regz[7] = TempMixer;
                regz[8] = Channel_A.Amplitude;
                regz[9] = Channel_B.Amplitude;
                regz[10] = Channel_C.Amplitude;
                regz[14] = pattern;
                regz[15] = position;
                regz.CopyTo(output, FrameCounter * 16);
                FrameCounter++;

                if (((FrameCounter * 16) % 4096) == 0) Array.Resize(ref output, FrameCounter * 16 + 4096);

            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
        {
            buffer = null;
            minfo.error_string = "Wrong STC file structure!";
            return false;
        }
        buffer = null;

        minfo.frameCount = FrameCounter;
        minfo.loopFrame = 0;
        minfo.frate = 50;
        uint Fmus = 3500000;
        minfo.chiptype = 22849;

        minfo.freq = Fmus / 2;
        minfo.filled = true;
        minfo.patterninfo = true;

        return true;
    }

    /// <summary>
    /// Consumes command bytes until a note, 0x80 or 0x81 ends the row, then reloads the skip
    /// counter; bytes 0x8F to 0xA0 match no branch and are passed over.
    /// </summary>
    private void STC_PatternInterpreter(ref STC_Channel_Parameters chan)
    {
        for (;;)
        {
            if (chan.Address_In_Pattern >= flength) break;
            byte Byte1 = buffer[chan.Address_In_Pattern++];
            if (Byte1 < 0x60)
            {
                chan.Note = Byte1;
                chan.Enabled = true;
                chan.Position_In_Sample = 0;
                chan.Sample_Current_Length = 32;
                break;
            }
            else if (Byte1 < 0x70)
            {

                Byte1 = (byte)(Byte1 - 0x60);
                // 0x60 silences the channel but keeps reading; 0x61 to 0x6F pick sample numbers 1
                // to 15.
                if (Byte1 == 0)
                {
                    chan.Enabled = false;
                }
                else
                {
                    ushort TempSample = 0;
                    // Sample records are 99 bytes: a number, 32 three-byte entries, loop start,
                    // then loop length; an unmatched number falls back to record 0.
                    while (TempSample <= 15 && buffer[samples_ptr + 99 * TempSample] != Byte1)
                        TempSample++;
                    if (TempSample == 16) TempSample = 0;
                    chan.SamplePointer = (ushort)(samples_ptr + 99 * TempSample + 1);
                    chan.Sample_Loop_Position = buffer[chan.SamplePointer + 96];
                    chan.Sample_Loop_Length = (byte)(buffer[chan.SamplePointer + 97] + 1);

                    chan.Position_In_Sample = 0;
                }

            }
            else if (Byte1 < 0x80)
            {

                Byte1 = (byte)(Byte1 - 0x70);
                if (Byte1 == 0)
                {
                    chan.Ornament_Enabled = false;
                }
                else
                {
                    chan.Ornament_Enabled = true;
                    ushort TempOrnament = 0;
                    // Ornament records are 33 bytes: a number, then 32 signed note offsets, with
                    // the same fallback to record 0.
                    while (TempOrnament <= 15 && buffer[ornaments_ptr + 33 * (TempOrnament)] != Byte1)
                        TempOrnament++;
                    if (TempOrnament == 16) TempOrnament = 0;
                    chan.OrnamentPointer = (ushort)(ornaments_ptr + 33 * TempOrnament + 1);
                }
                chan.Envelope_Enabled = false;
            }
            else if (Byte1 == 0x80)
            {
                chan.Enabled = false;
                break;
            }
            else if (Byte1 == 0x81)
            {
                break;
            }
            else if (Byte1 == 0x82)
            {
                chan.Ornament_Enabled = false;
                chan.Envelope_Enabled = false;
            }
            else if (Byte1 < 0x8F)
            {
                // 0x83 to 0x8E put 3 to 14 in slot 13 and the next pattern byte in slot 11.
                Byte1 = (byte)(Byte1 - 0x80);
                regz[13] = Byte1;
                regz[11] = buffer[chan.Address_In_Pattern++];
                chan.Envelope_Enabled = true;
                chan.Ornament_Enabled = false;
            }
            else if (Byte1 > 0xA0)
            {
                // 0xA1 and up set the rows to rest between decodes, kept until changed.
                chan.Number_Of_Notes_To_Skip = (byte)(Byte1 - 0xA1);
            }
        }
        // With a count of 2 the counter goes 2, 1, 0 and first drops below zero on the third row,
        // so the channel is decoded every third row.
        chan.Note_Skip_Counter = chan.Number_Of_Notes_To_Skip;
    }

    /// <summary>
    /// Reads sample entry Position_In_Sample and steps it on; a disabled channel just gets
    /// amplitude 0, and the final shift runs either way to keep mixer slots aligned.
    /// </summary>
    private void STC_GetRegisters(ref STC_Channel_Parameters chan, ref byte TempMixer)
    {
        byte Byte0, Byte1, Byte2;

        if (chan.Enabled)
        {
            // Entry bytes: 0 holds volume in its low nibble plus the offset's high part, 1 holds
            // flags and a 5-bit value for slot 6, 2 the offset's low byte.
            Byte0 = buffer[(chan.Position_In_Sample * 3 + chan.SamplePointer)];
            Byte1 = buffer[(chan.Position_In_Sample * 3 + chan.SamplePointer + 1)];
            Byte2 = buffer[(chan.Position_In_Sample * 3 + chan.SamplePointer + 2)];

            if ((Byte1 & 0x80) != 0)
            {
                TempMixer |= 64;
            }
            else
            {
                regz[6] = (byte)(Byte1 & 31);
            }

            if ((Byte1 & 0x40) != 0)
            {
                TempMixer |= 8;
            }

            chan.Amplitude = (byte)(Byte0 & 15);
            int ton = chan.Note + Transposition;
            // The ornament is indexed by the sample position, so both advance together.
            if (chan.Ornament_Enabled) ton = ton + (sbyte)buffer[chan.OrnamentPointer + chan.Position_In_Sample];
            if (ton < 0) ton = 0;
            else if (ton > 95) ton = 95;
            // Bit 5 chooses the offset's sign: byte 0 = 0x3A and byte 2 = 0x10 give 0x300 + 0x10 =
            // 784.
            if ((Byte1 & 0x20) != 0)
            {
                chan.Ton = (ushort)(ST_Table[ton] + Byte2 + ((Byte0 & 0XF0) << 4));
            }
            else
            {
                chan.Ton = (ushort)(ST_Table[ton] - Byte2 - ((Byte0 & 0XF0) << 4));
            }

            if (chan.Envelope_Enabled)
            {
                chan.Amplitude |= 16;
            }
            chan.Position_In_Sample++;


            // After the 32 entries, a nonzero loop start repeats the loop section, otherwise the
            // channel stops; loop start 20 with length 6 repeats entries 20 to 25.
            if (--chan.Sample_Current_Length == 0)
            {
                if (chan.Sample_Loop_Position != 0)
                {
                    chan.Position_In_Sample = chan.Sample_Loop_Position;
                    chan.Sample_Current_Length = chan.Sample_Loop_Length;
                }
                else
                {
                    chan.Enabled = false;
                }
            }
            chan.Position_In_Sample &= 31;

        }
        else
        {
            chan.Amplitude = 0;
        }
        TempMixer >>= 1;
    }
}
