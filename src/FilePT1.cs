/*
 * Renders a PT1 tracker module into the flat array of 16 register bytes per 50 Hz frame by running
 * a small player over the loaded data. read loads the file and checks the header tables, then
 * loops one frame at a time. When the tempo counter runs out, it advances through the position
 * list and lets PT1_PatternInterpreter decode the next row of each channel whose skip count has
 * expired. Every frame, PT1_GetRegisters turns each channel's note, sample step and ornament into
 * tone, volume and mixer bits. Player state sits in static fields shared by these methods, and
 * registers 14 and 15 of each frame carry the pattern number and row counter rather than chip
 * values.
 */
using System.Text;
using System.Text.RegularExpressions;

class FilePT1
{
    /// <summary>
    /// The file image is padded with 100 zero bytes so that reads running a little past the end of
    /// the data stay inside the array.
    /// </summary>
    private static byte[] buffer;
    /// <summary>
    /// Register state for the frame being built; the channel helpers write their parts into it, and
    /// read copies it into the output once per frame.
    /// </summary>
    private static byte[] regz = null;
    /// <summary>
    /// Offsets into buffer: samples_ptr and ornaments_ptr point at tables of 16-bit pointers,
    /// patterns_ptr at three pointers per pattern, and positions_ptr at the list of pattern
    /// numbers.
    /// </summary>
    private static ushort patterns_ptr, ornaments_ptr, samples_ptr, positions_ptr;
    /// <summary>
    /// delay is frames per row and can be changed by pattern commands; positions is the length of
    /// the position list, and loop is the index recorded as the loop point.
    /// </summary>
    private static byte delay, positions, loop;
    private static byte pattern, position;
    private static int flength;
    /// <summary>
    /// Counts down the frames of the current row; CurrentPosition below is the index in the
    /// position list and is -1 before the first pattern.
    /// </summary>
    private static int DelayCounter;
    private static int CurrentPosition;
    /// <summary>
    /// Tone period for each note; indexes are clamped to 0..95, and higher notes have smaller
    /// periods.
    /// </summary>
    private static ushort[] PT1_Table = { 3832, 3600, 3424, 3200, 3032, 2856, 2696, 2544, 2400, 2272, 2136, 2016, 1916, 1800, 1712, 1600, 1516, 1428, 1348, 1272, 1200, 1136, 1068, 1021, 958, 900, 856, 800, 758, 714, 674, 636, 600, 568, 534, 504, 479, 450, 428, 400, 379, 357, 337, 318, 300, 284, 266, 252, 239, 225, 214, 200, 189, 178, 168, 159, 150, 142, 133, 126, 119, 112, 107, 100, 94, 89, 84, 79, 75, 71, 66, 63, 59, 56, 53, 50, 47, 44, 42, 39, 37, 35, 33, 31, 29, 28, 26, 25, 23, 22, 21, 19, 18, 17, 16, 15 };
        
    /// <summary>
    /// Decodes commands from the channel's pattern address until one ends the row, leaving
    /// Address_In_Pattern on the next byte. A note, 0x80 (channel off) and 0x90 (row with no new
    /// note) end the row; the other commands change channel or global state and decoding continues,
    /// for at most 99 commands.
    /// </summary>
    private void PT1_PatternInterpreter(ref PT1_Channel_Parameters chan)
    {
        byte b;
        int i = 0;
        while ((i = i + 1) < 100)
        {
            b = buffer[chan.Address_In_Pattern++];
            if (b <= 0x5f)
            {
                chan.Note = b;
                chan.Enabled = true;
                chan.Position_In_Sample = 0;
                break;
            }
            else if ((b >= 0x60) && (b <= 0x6f))
            {
                b = (byte)(b - 0x60);
                // The sample number indexes the 16-bit pointer table. Each sample starts with its
                // length and loop position, and SamplePointer is left on the first three-byte
                // step.
                chan.SamplePointer = BitConverter.ToUInt16(buffer, samples_ptr + b * 2);
                chan.Sample_Length = buffer[chan.SamplePointer++];
                chan.Loop_Sample_Position = buffer[chan.SamplePointer++];
            }
            else if ((b >= 0x70) && (b <= 0x7f))
            {
                b = (byte)(b - 0x70);
                if (b == 0)
                {
                    chan.Ornament_Enabled = false;
                }
                else
                {
                    // Ornament 0 turns ornaments off. Other ornaments take their pointer from the
                    // table with no header bytes and are stepped by the sample position.
                    chan.OrnamentPointer = BitConverter.ToUInt16(buffer, ornaments_ptr + b * 2);
                    chan.Ornament_Enabled = true;
                }
            }
            else if (b == 0x80)
            {
                chan.Enabled = false;
                break;
            }
            else if (b == 0x81)
            {
                chan.Envelope_Enabled = false;
            }
            else if ((b >= 0x82) && (b <= 0x8f))
            {
                chan.Envelope_Enabled = true;
                // Envelope commands put shape 1 to 14 in register 13 and the period from the next
                // two bytes in registers 11 and 12; for example, 0x88 writes shape 7.
                regz[13] = (byte)(b - 0x81);
                regz[11] = buffer[chan.Address_In_Pattern++];
                regz[12] = buffer[chan.Address_In_Pattern++];
            }
            else if (b == 0x90)
            {
                break;
            }
            else if ((b >= 0x91) && (b <= 0xa0))
            {
                // The tempo is global and takes effect when read reloads DelayCounter after this
                // row.
                delay = (byte)(b - 0x91);
            }
            else if ((b >= 0xa1) && (b <= 0xb0))
            {
                chan.Volume = (byte)(b - 0xa1);
            }
            else
            {
                // Bytes from 0xB1 up set how many rows the channel waits after each row; 0xB3
                // gives 2, so the channel reads a new row every third row.
                chan.Number_Of_Notes_To_Skip = (byte)(b - 0xb1);
            }
        }
        // Reloaded after every row; read decrements it once per row and decodes again only when it
        // drops below zero.
        chan.Note_Skip_Counter = chan.Number_Of_Notes_To_Skip;
    }

    /// <summary>
    /// Produces one frame for a channel. The note plus the ornament offset picks a base period, and
    /// the current three-byte sample step adds a signed tone offset, scales the volume and sets
    /// noise and mixer bits; the sample position then advances. TempMixer is shifted right once per
    /// call, so after the three calls channel 1's tone-off and noise-off flags sit in bits 0 and 3,
    /// channel 2's in bits 1 and 4, and channel 3's in bits 2 and 5.
    /// </summary>
    private void PT1_GetRegisters(ref PT1_Channel_Parameters chan, ref byte TempMixer)
    {
        int note;
        byte b;
        if (chan.Enabled)
        {
            note = chan.Note;
            if (chan.Ornament_Enabled)
            {
                // Ornament bytes are signed note steps; the sum is clamped to the table range, so
                // note 94 with +5 plays note 95.
                note += (sbyte)buffer[chan.OrnamentPointer + chan.Position_In_Sample];
            }

            if (note < 0)
            {
                note = 0;
            }
            else if (note > 95)
            {
                note = 95;
            }

            b = buffer[chan.SamplePointer + chan.Position_In_Sample * 3];
            // In step byte 0, the high nibble gives bits 8 to 11 of the tone offset and the low
            // nibble gives the level; byte 2 gives the low 8 bits of the offset.
            chan.Ton = (ushort)(((b << 4) & 0xF00) + buffer[chan.SamplePointer + chan.Position_In_Sample * 3 + 2]);
            // The level is scaled by 17*Volume, plus one above 7, over 256 with truncation: Volume
            // 15 and level 15 give 256*15/256 = 15, while Volume 7 gives 1785/256, stored as 6.
            chan.Amplitude = (byte)(((chan.Volume * 17 + (chan.Volume > 7 ? 1 : 0)) * (b & 0x0f)) / 256);
            b = buffer[chan.SamplePointer + chan.Position_In_Sample * 3 + 1];
            // When bit 5 of step byte 1 is clear the offset is negative; the ushort wraps, so
            // adding it subtracts, and offset 5 on period 3832 gives 3827.
            if ((b & 0x20) == 0)
            {
                chan.Ton = (ushort)(-chan.Ton);
            }

            chan.Ton = (ushort)(chan.Ton + PT1_Table[note] + ((note == 46) ? 1 : 0));
            // Bit 4 of the amplitude register hands the channel's volume to the envelope.
            if (chan.Envelope_Enabled) chan.Amplitude |= 16;

            // When bit 7 is set, noise is off for this channel; otherwise the low five bits set
            // the shared noise period in register 6, so the last channel with noise on decides it.
            if ((sbyte)b < 0)    //x80
            {
                TempMixer = (byte)(TempMixer | 64);
            }
            else
            {
                regz[6] = (byte)(b & 31);
            }
            if ((b & 64) != 0) //x40
            {
                TempMixer = (byte)(TempMixer | 8);
            }
            // Reaching Sample_Length jumps back to the loop position, so the sample repeats from
            // there.
            chan.Position_In_Sample = (byte)(chan.Position_In_Sample + 1);
            if (chan.Position_In_Sample == chan.Sample_Length)
            {
                chan.Position_In_Sample = chan.Loop_Sample_Position;
            }
        }
        else
        {
            // A disabled channel only gets zero amplitude; its Ton keeps its last value, and no
            // mixer bits are set for it.
            chan.Amplitude = 0;
        }

        TempMixer = (byte)(TempMixer >> 1);
    }

    /// <summary>
    /// Returns true with frames in output, whose length can exceed frameCount*16 because it grows
    /// in 4096-byte steps. The reader is closed after loading, and other failures set
    /// minfo.error_string.
    /// </summary>
    public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
    {
        PT1_Channel_Parameters chan1, chan2, chan3;
        Int32 i;
        Encoding enc;
        Regex r;
        UInt32 wclk;
        chan1 = new PT1_Channel_Parameters();
        chan2 = new PT1_Channel_Parameters();
        chan3 = new PT1_Channel_Parameters();
        minfo.clear();
        regz = new byte[16];
 
        /* Read file to memory buffer */
        try
        {
            flength = (int)br.BaseStream.Length;
            buffer = new byte[flength+100];
            br.Read(buffer, 0, flength);
            br.Close();
        }
        catch (IOException)
        {
            /* something wrong...  */
            minfo.error_string = "I/O Error!";
            return false;
        }

        enc = Encoding.Default;
        output = new byte[4096];

        DelayCounter = 1;
        CurrentPosition = -1;
        i = 0;
        // read params
        if (flength < 100)
        {
            // The position list starts at offset 99, so shorter data cannot hold a song.
            minfo.error_string = "Wrong PT1 file!";
            return false;
        }
        // Header layout: delay, number of positions and loop position, then 16 sample pointers at
        // offset 3, 16 ornament pointers at 35, the pattern table pointer at 67, a 30-byte title
        // at 69, and the position list at 99.
        delay = buffer[0x0];
        positions = buffer[0x1];
        loop = buffer[0x2];
        samples_ptr = 0x3;
        ornaments_ptr = 0x03 + 2 * 16;
        patterns_ptr = BitConverter.ToUInt16(buffer, 0x03 + 2 * 16 + 2 * 16);
        minfo.Title = enc.GetString(buffer, 0x03 + 2 * 16 + 2 * 16 + 2, 30);
        positions_ptr = 3 + 2 * 16 + 16 * 2 + 2 + 30;
        // The 32 words from offset 3 cover both the sample and the ornament pointer tables, and
        // each must fall inside the padded buffer.
        for (int j = 0; j < 32; j++)
        {
            if (BitConverter.ToUInt16(buffer, samples_ptr + j * 2) >= flength+100)
            {
                minfo.error_string = "Wrong PT1 file!";
                return false;
            }
        }
        // Title cleanup removes runs of low control characters, trims spaces at both ends, and
        // folds inner runs of spaces into one.
        r = new Regex(@"[\0-\30]+");
        minfo.Title = r.Replace(minfo.Title, "");
        r = new Regex(@" *$");
        minfo.Title = r.Replace(minfo.Title, "");
        r = new Regex(@"^ *");
        minfo.Title = r.Replace(minfo.Title, "");
        r = new Regex(@" {2,}");
        minfo.Title = r.Replace(minfo.Title, " ");
        chan1.OrnamentPointer = ornaments_ptr;
        chan1.Volume = 15;
        chan2.OrnamentPointer = chan1.OrnamentPointer;
        chan2.Volume = 15;
        chan3.OrnamentPointer = chan1.OrnamentPointer;
        chan3.Volume = 15;
        minfo.loopFrame = 0;

        // Each pass builds one frame. DelayCounter starts at 1, so the first pass reads the first
        // rows at once; after that, rows are read every delay frames.
        while (true)
        {
            // A 255 in register 13 means no envelope restart; an envelope command in this frame's
            // rows overwrites it.
            regz[0x0d] = 255; /* envelope */

            if (--DelayCounter == 0)
            {
                // position counts rows within the current pattern and goes to register 15; a new
                // pattern resets it to 0.
                position += 1;
                if (--chan1.Note_Skip_Counter < 0) //go to pattern only if none notes skip countert waiting for process
                {
                    // Only channel 1 decides where a pattern ends: a 0xFF as its next byte, or the
                    // start of the song, moves to the next position. Reaching the list length ends
                    // the song, and reaching loop stores the current frame index as loopFrame.
                    if ((CurrentPosition == -1) || (buffer[chan1.Address_In_Pattern] == 0xff))
                    {
                        CurrentPosition += 1;
                        position = 0;

                        if (CurrentPosition == positions)
                        {
                            break;
                        }
                        else if (CurrentPosition == loop)
                        {
                            minfo.loopFrame = i;
                        }
                        pattern = buffer[positions_ptr + CurrentPosition];
                        // Each pattern entry holds three 16-bit channel addresses in six bytes, so
                        // pattern 2 starts at patterns_ptr+12.
                        chan1.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + pattern * 6);
                        chan2.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + pattern * 6 + 2);
                        chan3.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + pattern * 6 + 4);
                    }
                    PT1_PatternInterpreter(ref chan1);
                }

                if (--chan2.Note_Skip_Counter < 0)
                {
                    PT1_PatternInterpreter(ref chan2);
                }

                if (--chan3.Note_Skip_Counter < 0)
                {
                    PT1_PatternInterpreter(ref chan3);
                }
                
                // The reload comes after the rows are decoded, so a tempo command sets the length
                // of its own row.
                DelayCounter = delay;
            }

            // TempMixer collects mixer bits from the three channel calls; their order fixes which
            // bits each channel gets in register 7.
            byte TempMixer = (byte)0;
            PT1_GetRegisters(ref chan1, ref TempMixer);
            PT1_GetRegisters(ref chan2, ref TempMixer);
            PT1_GetRegisters(ref chan3, ref TempMixer);

            // Tone periods are 12 bits: the low byte goes in the even register and the top four
            // bits in the odd one.
            regz[0] = (byte)chan1.Ton;
            regz[1] = (byte)((chan1.Ton >> 8) & 0x0f);

            regz[2] = (byte)chan2.Ton;
            regz[3] = (byte)((chan2.Ton >> 8) & 0x0f);

            regz[4] = (byte)chan3.Ton;
            regz[5] = (byte)((chan3.Ton >> 8) & 0x0f);

            regz[7] = TempMixer;

            regz[8] = chan1.Amplitude;
            regz[9] = chan2.Amplitude;
            regz[10] = chan3.Amplitude;

            // Registers 14 and 15 carry pattern and row; patterninfo, set below, tells the writer
            // to clear them.
            regz[14] = pattern;
            regz[15] = position;

            regz.CopyTo(output, i * 16);

            i++;
            //Stop on files that never reach their last position
            if (i > 500000)
            {
                // Past 500000 frames the song is cut to its first 60000 frames, and read still
                // returns true with the error text set.
                minfo.error_string = "File contains serious errors!";
                i = 60000;
                Array.Resize(ref output, i * 16 + 4096);
                break;
            }
            // Every 256 frames the array is full, so it grows by 4096 bytes before the next
            // CopyTo; at i=256 it becomes 8192 bytes.
            if ((i * 16 % 4096) == 0)
            {
                Array.Resize(ref output, i * 16 + 4096);
            }
        }

        buffer = null;
        minfo.frameCount = i;
        minfo.frate = 50;
        // freq is set to 3500000/2 = 1750000.
        wclk = 3500000;

        minfo.chiptype = 0x5941;
        minfo.freq = wclk / 2;
        minfo.filled = true;
        minfo.patterninfo = true;
        return true;
    }
}
