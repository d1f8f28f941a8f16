/*
 * Plays an STP module one frame per loop pass into 16-byte register frames, following the same
 * scheme as the STC reader. read validates the header tables, then on each frame where the delay
 * counter expires lets channel A switch positions and has STP_PatternInterpreter decode a row for
 * every channel whose skip counter ran out; STP_GetRegisters then builds tone, amplitude and mixer
 * bits for all three channels. Samples and ornaments are reached through 16-bit pointer tables and
 * each carries its own loop position and length, while the position list's restart index becomes
 * minfo.loopFrame. State lives in static fields shared by every instance.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

class FileSTP
{
    private static byte[] buffer;
    private static ushort patterns_ptr;
    private static ushort ornaments_ptr;
    private static ushort samples_ptr;
    private static byte DelayCounter;
    private static byte position;
    private static byte pattern;
    private static sbyte Transposition;
    private static int flength;
    private static int CurrentPosition;
    private static byte[] regz = null;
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
    /// Returns false with minfo.error_string set on I/O failure, a file under 10 bytes, misplaced
    /// header tables or any out-of-range read during playback.
    /// </summary>
    public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
    {

        STP_Channel_Parameters Channel_A = default(STP_Channel_Parameters);
        STP_Channel_Parameters Channel_B = default(STP_Channel_Parameters);
        STP_Channel_Parameters Channel_C = default(STP_Channel_Parameters);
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

        if (flength < 10)
        {
            minfo.error_string = "Wrong STP file structure!";
            return false;
        }

        byte STP_DelayCounter = buffer[0];
        ushort PositionPointer = BitConverter.ToUInt16(buffer, 1);
        // The position list begins with a count and a restart index, so both bytes must lie inside
        // the file; PositionPointer is then left on the first two-byte entry.
        if (PositionPointer + 2 > flength)
        {
            minfo.error_string = "Wrong STP file structure!";
            return false;
        }
        byte STP_PositionLength = buffer[PositionPointer++];
        byte STP_RestartPoint = buffer[PositionPointer++];
        patterns_ptr = BitConverter.ToUInt16(buffer, 3);
        ornaments_ptr = BitConverter.ToUInt16(buffer, 5);
        samples_ptr = BitConverter.ToUInt16(buffer, 7);

        // Ornament pointers must sit exactly 32 bytes, 16 two-byte entries, before the sample
        // pointers, and the pattern table before them must be a whole number of 6-byte records.
        if (flength < 10
            || patterns_ptr >= flength
            || ornaments_ptr >= flength
            || samples_ptr >= flength
            || samples_ptr - ornaments_ptr != 32
            || ornaments_ptr - patterns_ptr <= 0
            || (ornaments_ptr - patterns_ptr) % 6 != 0)
        {
            minfo.error_string = "Wrong STP file structure!";
            return false;
        }

        Encoding _ascii = Encoding.Default;

        // A title is read only when bytes 10 to 12 spell KSA; offset 38 plus 25 bytes is why 63
        // bytes are required. The cleanup strips low control characters, trims and folds spaces.
        if (flength >= 63 && _ascii.GetString(buffer, 10, 3) == "KSA")
        {
            minfo.Title = _ascii.GetString(buffer, 38, 25);
            Regex changeit = new Regex(@"[\0-\30]+");
            minfo.Title = changeit.Replace(minfo.Title, "");
            changeit = new Regex(" *$");
            minfo.Title = changeit.Replace(minfo.Title, "");
            changeit = new Regex("^ *");
            minfo.Title = changeit.Replace(minfo.Title, "");
            changeit = new Regex(" {2,}");
            minfo.Title = changeit.Replace(minfo.Title, " ");
        }

        Channel_A.Num = 0;
        Channel_B.Num = 1;
        Channel_C.Num = 2;
        minfo.loopFrame = 0;
        DelayCounter = 1;
        CurrentPosition = -1;
        int FrameCounter = 0;

        output = new byte[4096];

        try
        {
            for (; ; )
            {
                regz[13] = 255;

                if (--DelayCounter == 0)
                {
                    DelayCounter = STP_DelayCounter;
                    position++;

                    if (--Channel_A.Note_Skip_Counter < 0)
                    {

                        // Once its pattern ends, channel A's address stays on the 0 byte, so this
                        // check sees the end on its next due row; the first frame or passing row
                        // 63 also load a new position.
                        if (buffer[Channel_A.Address_In_Pattern] == 0 || CurrentPosition == -1 || position > 63)
                        {
                            position = 0;
                            // Before the first position every channel starts with ornament 0 and
                            // sample 0; each table entry points at a loop byte and a length byte,
                            // which the pointer then skips.
                            if (CurrentPosition == -1)
                            {
                                Channel_A.OrnamentPointer = BitConverter.ToUInt16(buffer, ornaments_ptr);
                                Channel_A.Loop_Ornament_Position = buffer[Channel_A.OrnamentPointer++];
                                Channel_A.Ornament_Length = buffer[Channel_A.OrnamentPointer++];
                                Channel_B.OrnamentPointer = Channel_A.OrnamentPointer;
                                Channel_B.Loop_Ornament_Position = Channel_A.Loop_Ornament_Position;
                                Channel_B.Ornament_Length = Channel_A.Ornament_Length;
                                Channel_C.OrnamentPointer = Channel_A.OrnamentPointer;
                                Channel_C.Loop_Ornament_Position = Channel_A.Loop_Ornament_Position;
                                Channel_C.Ornament_Length = Channel_A.Ornament_Length;

                                Channel_A.SamplePointer = BitConverter.ToUInt16(buffer, samples_ptr);
                                Channel_A.Loop_Sample_Position = buffer[Channel_A.SamplePointer++];
                                Channel_A.Sample_Length = buffer[Channel_A.SamplePointer++];
                                Channel_B.SamplePointer = Channel_A.SamplePointer;
                                Channel_B.Loop_Sample_Position = Channel_A.Loop_Sample_Position;
                                Channel_B.Sample_Length = Channel_A.Sample_Length;
                                Channel_C.SamplePointer = Channel_A.SamplePointer;
                                Channel_C.Loop_Sample_Position = Channel_A.Loop_Sample_Position;
                                Channel_C.Sample_Length = Channel_A.Sample_Length;
                            }

                            CurrentPosition++;
                            // loopFrame becomes the index of the frame about to be written, the
                            // first frame of the restart position.
                            if (CurrentPosition == STP_RestartPoint)
                            {
                                minfo.loopFrame = FrameCounter;
                            }
                            // Positions 0 to count minus 1 play; reaching the count ends the loop
                            // before the frame is stored.
                            if (CurrentPosition >= STP_PositionLength)
                            {
                                break;
                            }

                            // The entry byte divided by 6 gives the pattern number, whose record
                            // sits at 6 times that: 12 and 13 both give pattern 2, at patterns_ptr
                            // + 12.
                            pattern = (byte)(buffer[PositionPointer + CurrentPosition * 2] / 6);
                            Transposition = (sbyte)buffer[PositionPointer + CurrentPosition * 2 + 1];

                            Channel_A.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + pattern * 6);
                            Channel_B.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + pattern * 6 + 2);
                            Channel_C.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + pattern * 6 + 4);
                        }

                        STP_PatternInterpreter(ref Channel_A);
                    }
                    if (--Channel_B.Note_Skip_Counter < 0)
                    {
                        STP_PatternInterpreter(ref Channel_B);
                    }
                    if (--Channel_C.Note_Skip_Counter < 0)
                    {
                        STP_PatternInterpreter(ref Channel_C);
                    }


                }
                byte TempMixer;
                TempMixer = 0;
                STP_GetRegisters(ref Channel_A, ref TempMixer);
                STP_GetRegisters(ref Channel_B, ref TempMixer);
                STP_GetRegisters(ref Channel_C, ref TempMixer);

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

                // Grows by 4096 bytes at each full multiple, so a free 16-byte slot is always
                // ahead.
                if (((FrameCounter * 16) % 4096) == 0) Array.Resize(ref output, FrameCounter * 16 + 4096);
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
        {
            buffer = null;
            minfo.error_string = "Wrong STP file structure!";
            return false;
        }
        buffer = null;

        // A loop point in the last fifth is dropped: with 1000 frames, a loopFrame of 850 exceeds
        // 800 and becomes 0.
        if (minfo.loopFrame > FrameCounter * 4 / 5)
        {
            minfo.loopFrame = 0;
        }

        minfo.frameCount = FrameCounter;
        minfo.frate = 50;
        uint Fmus = 3500000;
        minfo.chiptype = 22849;

        minfo.freq = Fmus / 2;
        minfo.filled = true;
        minfo.patterninfo = true;

        return true;
    }


    /// <summary>
    /// Consumes command bytes until a note, the pattern end, or a 0xD0 to 0xEF byte ends the row,
    /// then reloads the skip counter.
    /// </summary>
    private void STP_PatternInterpreter(ref STP_Channel_Parameters chan)
    {
        for (; ; )
        {
            byte Byte1 = buffer[chan.Address_In_Pattern++];
            // Stepping back leaves the address on the end marker, so later rows stop here again
            // and read can see the end.
            if (Byte1 == 0)
            {
                chan.Enabled = false;
                chan.Address_In_Pattern--;
                break;
            }
            else if (Byte1 <= 0x60)
            {
                // 0x01 to 0x60 are notes 0 to 95; a new note restarts sample, ornament and slide.
                Byte1 = (byte)(Byte1 - 1);
                chan.Note = Byte1;
                chan.Position_In_Sample = 0;
                chan.Position_In_Ornament = 0;
                chan.Current_Ton_Sliding = 0;
                chan.Enabled = true;
                break;
            }
            else if (Byte1 < 0x70)
            {
                // 0x61 to 0x6F pick sample pointers 0 to 14; the loop position and length are read
                // off so the pointer lands on the first 4-byte entry.
                Byte1 = (byte)(Byte1 - 0x61);
                chan.SamplePointer = BitConverter.ToUInt16(buffer, samples_ptr + Byte1 * 2);
                chan.Loop_Sample_Position = buffer[chan.SamplePointer++];
                chan.Sample_Length = buffer[chan.SamplePointer++];
            }
            else if (Byte1 < 0x80)
            {
                // 0x70 turns the ornament off and 0x71 to 0x7F pick table entries 1 to 15; either
                // way envelope and glissando are cleared.
                Byte1 = (byte)(Byte1 - 0x70);
                if (Byte1 == 0)
                {
                    chan.Ornament_Enabled = false;
                }
                else
                {
                    chan.Ornament_Enabled = true;
                    chan.OrnamentPointer = BitConverter.ToUInt16(buffer, ornaments_ptr + Byte1 * 2);
                    chan.Loop_Ornament_Position = buffer[chan.OrnamentPointer++];
                    chan.Ornament_Length = buffer[chan.OrnamentPointer++];
                }
                chan.Envelope_Enabled = false;
                chan.Glissando = 0;
                chan.Current_Ton_Sliding = 0;
            }
            else if (Byte1 < 0xC0)
            {
                chan.Number_Of_Notes_To_Skip = (byte)(Byte1 - 0x80);
            }
            else if (Byte1 < 0xD0)
            {
                // 0xC0 to 0xCF put 0 to 15 in slot 13 and the next byte in slot 11, replacing the
                // ornament with the envelope.
                regz[13] = (byte)(Byte1 - 0xC0);
                regz[11] = buffer[chan.Address_In_Pattern++];
                chan.Envelope_Enabled = true;
                chan.Ornament_Enabled = false;
                chan.Glissando = 0;
                chan.Current_Ton_Sliding = 0;
            }
            else if (Byte1 < 0xE0)
            {
                // 0xD0 to 0xDF silence the channel and end the row; 0xE0 to 0xEF end it and leave
                // the note playing.
                chan.Enabled = false;
                break;
            }
            else if (Byte1 < 0xF0)
            {
                break;
            }
            else if (Byte1 == 0xF0)
            {
                chan.Glissando = (sbyte)buffer[chan.Address_In_Pattern++];
            }
            else if (Byte1 >= 0xF1)
            {
                // 0xF1 to 0xFF set an attenuation of 0 to 14, subtracted from each sample volume.
                chan.Volume = (byte)(Byte1 - 0xF1);
            }
        }
        chan.Note_Skip_Counter = chan.Number_Of_Notes_To_Skip;
    }


    /// <summary>
    /// Builds one frame for a channel and steps its ornament and sample; a disabled channel gets
    /// amplitude 0 but still shifts tempmixer, so A, B and C keep their bit slots.
    /// </summary>
    private void STP_GetRegisters(ref STP_Channel_Parameters chan, ref byte tempmixer)
    {
        if (chan.Enabled)
        {
            // The slide grows by the glissando step each enabled frame; notes and ornament or
            // envelope commands reset it to 0.
            chan.Current_Ton_Sliding += chan.Glissando;

            int ton = chan.Note + Transposition;
            // Unlike STC, the ornament has its own position, advanced and looped apart from the
            // sample.
            if (chan.Ornament_Enabled) ton = ton + (sbyte)buffer[chan.OrnamentPointer + chan.Position_In_Ornament];
            if (ton < 0) ton = 0;
            else if (ton > 95) ton = 95;
            // Sample entries are 4 bytes: two flag bytes, then a signed 16-bit tone offset.
            int tempaddr = chan.SamplePointer + chan.Position_In_Sample * 4;
            byte Byte1 = buffer[tempaddr++];
            byte Byte2 = buffer[tempaddr++];
            // The sum is cast to ushort, and only its low 12 bits reach the frame.
            chan.Ton = (ushort)(ST_Table[ton] + chan.Current_Ton_Sliding + BitConverter.ToInt16(buffer, tempaddr));

            byte tempvol = (byte)(Byte1 & 15);
            // Sample volume minus attenuation, floored at 0: 12 with attenuation 3 gives 9, with
            // 12 or more gives 0.
            chan.Amplitude = (byte)((chan.Volume < tempvol) ? tempvol - chan.Volume : 0);

            // Byte 1 bits 7 and 4 move to bits 6 and 3, mask 72 = 64 + 8.
            tempmixer |= (byte)((Byte1 >> 1) & 72);
            // With bit 7 clear, bits 1 to 5 of byte 2 overwrite the shared slot 6; with it set,
            // bit 6 forces amplitude 0.
            if ((Byte1 & 128) == 0)
            {
                regz[6] = (byte)((Byte2 >> 1) & 31);
            }
            else
            {
                if ((Byte1 & 64) != 0)
                    chan.Amplitude = 0;
            }
            if ((Byte2 & 1) == 1)
            {
                if (chan.Envelope_Enabled) chan.Amplitude |= 16;
            }

            chan.Position_In_Ornament++;

            // With length 8 and loop 2, ornament entries 0 to 7 play, then 2 to 7 repeat.
            if (chan.Position_In_Ornament >= chan.Ornament_Length)
                chan.Position_In_Ornament = chan.Loop_Ornament_Position;

            chan.Position_In_Sample++;


            if (chan.Position_In_Sample >= chan.Sample_Length)
            {
                chan.Position_In_Sample = chan.Loop_Sample_Position;

                // A loop position of 128 or more reads as negative and stops the channel after its
                // last entry.
                if ((sbyte)chan.Loop_Sample_Position < 0)
                    chan.Enabled = false;
            }

        }
        else
        {
            chan.Amplitude = 0;
        }
        tempmixer >>= 1;
    }
}
