/*
 * Renders a PT2 tracker module into the flat array of 16 register bytes per 50 Hz frame, using the
 * same per-frame player loop as the PT1 reader with a different header layout and command set.
 * read loads up to 65536 bytes and checks the sample pointers and the 0xFF-terminated position
 * list. Each frame, it advances rows when the tempo counter runs out, calling
 * PT2_PatternInterpreter for each channel whose skip count has expired, then calls
 * PT2_GetRegisters for the three channels in order. Compared with PT1, samples and ornaments have
 * their own loop points, and there are portamento and glissando slides and a per-channel noise
 * offset. Shared state sits in static fields.
 */
using System.Text;
using System.Text.RegularExpressions;

class FilePT2
{
    /// <summary>
    /// Holds at most the first 65536 bytes of the file; flength becomes the count actually read.
    /// </summary>
    private static byte[] buffer;
    private static byte[] regz = null;
    private static ushort patterns_ptr, ornaments_ptr, samples_ptr, positions_ptr;
    private static byte delay, positions, loop;
    private static byte position, pattern;
    private static int flength;
    private static int DelayCounter;
    private static int CurrentPosition;
    /// <summary>
    /// Tone period for each note 0 to 95, indexed after clamping.
    /// </summary>
    private static ushort[] PT2_Table = { 3832, 3600, 3424, 3200, 3032, 2856, 2696, 2544, 2400, 2272, 2136, 2016, 1916, 1800, 1712, 1600, 1516, 1428, 1348, 1272, 1200, 1136, 1068, 1021, 958, 900, 856, 800, 758, 714, 674, 636, 600, 568, 534, 504, 479, 450, 428, 400, 379, 357, 337, 318, 300, 284, 266, 252, 239, 225, 214, 200, 189, 178, 168, 159, 150, 142, 133, 126, 119, 112, 107, 100, 94, 89, 84, 79, 75, 71, 66, 63, 59, 56, 53, 50, 47, 44, 42, 39, 37, 35, 33, 31, 29, 28, 26, 25, 23, 22, 21, 19, 18, 17, 16, 15 };

    /// <summary>
    /// Decodes one row for a channel, ending at a note, 0x70, 0xE0 or after 99 commands.
    /// slideCommand records that this row set up a portamento or glissando, so the note that
    /// follows becomes the slide target instead of an immediate jump.
    /// </summary>
    private void PT2_PatternInterpreter(ref PT2_Channel_Parameters chan)
    {
        byte b;
        bool slideCommand = false;
        int i = 0;
        while ((i = i + 1) < 100)
        {
            b = buffer[chan.Address_In_Pattern++];
            if (b < 0x0c)
            {
                // Bytes below 0x0C take one operand, an offset added to the noise period this
                // channel sets.
                chan.Addition_To_Noise = buffer[chan.Address_In_Pattern++];
            }
            else if (b == 0x0c)
            {
                chan.Glissando = false;
                chan.Portamento = false;
            }
            else if (b == 0x0d)
            {
                // Portamento reads a step size from a signed byte made positive, then a 16-bit
                // distance that may be recomputed after the row from the two notes.
                chan.Portamento_Value = Math.Abs((sbyte)buffer[chan.Address_In_Pattern++]);
                chan.Ton_Delta = BitConverter.ToInt16(buffer, chan.Address_In_Pattern);
                chan.Address_In_Pattern += 2;
                chan.Portamento = true;
                slideCommand = true;
            }
            else if (b == 0x0e)
            {
                // Glissando reads a signed per-frame change that is added to the tone period.
                chan.Glissando_Value = (sbyte)buffer[chan.Address_In_Pattern++];
                chan.Glissando = true;
                slideCommand = true;
            }
            else if (b == 0x0f)
            {
                // The tempo comes from the operand byte; read applies it when it reloads
                // DelayCounter after this row.
                delay = buffer[chan.Address_In_Pattern++];
            }
            else if (b < 0x20)
            {
                b -= 0x10;
                chan.Volume = b;
            }
            else if (b < 0x60)
            {
                b -= 0x20;
                // Bytes 0x20 to 0x5F set how many rows the channel waits after each row, from 0 to
                // 63.
                chan.Number_Of_Notes_To_Skip = b;
            }
            else if (b < 0x70)
            {
                b -= 0x60;
                if (b == 0)
                {
                    chan.Ornament_Enabled = false;
                }
                else
                {
                    chan.Ornament_Enabled = true;
                    // Ornaments carry a length byte and a loop byte before their steps; the
                    // pointer is moved past them, and playback restarts at step 0.
                    chan.OrnamentPointer = BitConverter.ToUInt16(buffer, ornaments_ptr + b * 2);
                    chan.Ornament_Length = buffer[chan.OrnamentPointer++];
                    chan.Loop_Ornament_Position = buffer[chan.OrnamentPointer++];
                    chan.Position_In_Ornament = 0;
                }
            }
            else if (b < 0x80)
            {
                b -= 0x70;
                // 0x70 ends the row with no new note, 0x7F switches the envelope off, and 0x71 to
                // 0x7E set shape 1 to 14, with the period taken from the next two bytes.
                if (b == 0x00) break;
                if (b == 0x0f) chan.Envelope_Enabled = false;
                else
                {
                    regz[13] = b;
                    regz[11] = buffer[chan.Address_In_Pattern++];
                    regz[12] = buffer[chan.Address_In_Pattern++];
                    chan.Envelope_Enabled = true;
                }
            }
            else if (b < 0xe0)
            {
                b -= 0x80;
                // A note resets the sample and ornament steps and the accumulated slides. After a
                // slide command it only sets the target: glissando then starts from the target
                // note itself, while portamento keeps the old note and slides from it.
                chan.Position_In_Sample = 0;
                chan.Position_In_Ornament = 0;
                chan.Current_Port_Sliding = 0;
                chan.Current_Glis_Sliding = 0;
                if (slideCommand)
                {
                    chan.Slide_To_Note = b;
                    if (chan.Glissando) chan.Note = chan.Slide_To_Note;
                }
                else
                {
                    chan.Note = b;
                    chan.Glissando = false;
                    chan.Portamento = false;
                }
                chan.Enabled = true;
                break;
            }
            else
            {
                b -= 0xe0;
                // 0xE0 silences the channel and clears all slide state; 0xE1 to 0xFF select
                // samples 1 to 31, whose length and loop bytes are read like those of ornaments.
                if (b == 0)
                {
                    chan.Position_In_Sample = 0;
                    chan.Position_In_Ornament = 0;
                    chan.Current_Port_Sliding = 0;
                    chan.Current_Glis_Sliding = 0;
                    chan.Glissando = false;
                    chan.Portamento = false;
                    chan.Enabled = false;
                    break;
                }
                else
                {
                    chan.SamplePointer = BitConverter.ToUInt16(buffer, samples_ptr + b * 2);
                    chan.Sample_Length = buffer[chan.SamplePointer++];
                    chan.Loop_Sample_Position = buffer[chan.SamplePointer++];
                }
            }
        }

        // When a previous note is known, the slide distance is the period difference, and the step
        // takes its sign: from note 24 (958) to note 36 (479) the distance is 479, and the step
        // turns negative to lower the period. Note 255 means nothing has played on the channel
        // yet, and the distance read from the pattern is kept.
        if (slideCommand && chan.Portamento)
        {
            if (chan.Note != 255)
            {
                chan.Ton_Delta = Math.Abs((short)(PT2_Table[chan.Slide_To_Note] - PT2_Table[chan.Note]));
                if ((PT2_Table[chan.Slide_To_Note] - PT2_Table[chan.Note]) < 0)
                {
                    chan.Portamento_Value = (sbyte)(-chan.Portamento_Value);
                }
            }
            else
            {
                if (chan.Slide_To_Note > chan.Note) chan.Portamento_Value = (sbyte)(-chan.Portamento_Value);
            }
        }
        chan.Note_Skip_Counter = chan.Number_Of_Notes_To_Skip;
    }

    /// <summary>
    /// Builds one frame for a channel from the current sample and ornament steps, applies the
    /// running slides, then advances both steps. TempMixer is shifted once per call as in the PT1
    /// reader, so the channel order decides the mixer bit positions.
    /// </summary>
    private void PT2_GetRegisters(ref PT2_Channel_Parameters chan, ref byte TempMixer)
    {
        if (chan.Enabled)
        {
            byte b, a;
            int AjustedTon;

            a = buffer[chan.SamplePointer + chan.Position_In_Sample * 3];
            b = buffer[chan.SamplePointer + chan.Position_In_Sample * 3 + 1];

            // Step layout: the low nibble of byte 1 and all of byte 2 form a 12-bit tone offset,
            // negated when bit 2 of byte 0 is clear; the high nibble of byte 1 is the level.
            AjustedTon = (buffer[chan.SamplePointer + chan.Position_In_Sample * 3 + 2] | ((b & 0x0f) << 8));
            if ((a & 0x04) == 0)
            {
                AjustedTon = -AjustedTon;
            }

            int PTCurrent_Note = chan.Note;
            // An ornament step beyond the data read switches the ornament off until a later
            // ornament command.
            if (chan.OrnamentPointer + chan.Position_In_Ornament >= flength)
            {
                chan.Ornament_Enabled = false;
            }
            if (chan.Ornament_Enabled)
            {
                PTCurrent_Note += (sbyte)buffer[chan.OrnamentPointer + chan.Position_In_Ornament];
            }
            if (PTCurrent_Note < 0)
            {
                PTCurrent_Note = 0;
            }
            else if (PTCurrent_Note > 95)
            {
                PTCurrent_Note = 95;
            }
            // The period is the sum of the table entry, the sample offset and both slides, wrapped
            // as a ushort; only the low 12 bits reach the registers.
            chan.Ton = (ushort)(PT2_Table[PTCurrent_Note] + AjustedTon + chan.Current_Port_Sliding + chan.Current_Glis_Sliding);
            // Portamento uses up Ton_Delta by the step size each frame. Once it drops below zero,
            // the note becomes the target and the slide ends; for example, distance 479 with step
            // 40 ends on the 12th frame.
            if (chan.Portamento)
            {
                chan.Ton_Delta -= (short)Math.Abs(chan.Portamento_Value);
                if (chan.Ton_Delta < 0)
                {
                    chan.Note = chan.Slide_To_Note;
                    chan.Portamento = false;
                    chan.Current_Port_Sliding = 0;
                }
            }
            // Slides are accumulated after Ton is computed, so each change shows from the next
            // frame.
            if (chan.Glissando) chan.Current_Glis_Sliding += chan.Glissando_Value;
            if (chan.Portamento) chan.Current_Port_Sliding += chan.Portamento_Value;
            //Apply volume
            chan.Amplitude = (byte)Math.Round((chan.Volume * 17 + (chan.Volume > 7 ? 1 : 0)) * (b >> 4) / 256.0);
            // Unlike the PT1 reader, the volume scaling above rounds: Volume 7 with level 15 gives
            // 1785/256 = 6.97, stored as 7. Bit 0 of step byte 0 turns noise off.
            if ((a & 0x01) == 1) //80
            {
                TempMixer = (byte)(TempMixer | 64);
            }
            else
            {
                // Bits 3 to 7 of byte 0 plus the channel's noise offset are masked to five bits;
                // for example, 30 plus 5 gives 3.
                regz[6] = (byte)((a >> 3) + chan.Addition_To_Noise & 31);
            }

            // Bit 1 of step byte 0 turns tone off.
            if ((a & 0x02) != 0) //x40
            {
                TempMixer = (byte)(TempMixer | 8);
            }
            if (chan.Envelope_Enabled) chan.Amplitude |= 16;

            // The sample and ornament steps each wrap to their own loop position when they reach
            // their length.
            if (++chan.Position_In_Sample == chan.Sample_Length)
            {
                chan.Position_In_Sample = chan.Loop_Sample_Position;
            }

            if (++chan.Position_In_Ornament == chan.Ornament_Length)
            {
                chan.Position_In_Ornament = chan.Loop_Ornament_Position;
            }
        }
        else
        {
            chan.Amplitude = 0;
        }
        TempMixer = (byte)(TempMixer >> 1);
    }

    /// <summary>
    /// Same frame loop as the PT1 reader. The differences are the header layout, the position list
    /// check, a 0 in channel 1's data marking the end of a pattern, and the slide and noise
    /// features handled by the helpers.
    /// </summary>
    public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
    {
        PT2_Channel_Parameters chan1, chan2, chan3;
        Int32 i;
        int k;
        Encoding enc;
        Regex r;
        UInt32 wclk;
        chan1 = new PT2_Channel_Parameters();
        chan2 = new PT2_Channel_Parameters();
        chan3 = new PT2_Channel_Parameters();
        minfo.clear();
        regz = new byte[16];
 
        /* read file */
        try
        {
            // A file longer than the buffer is cut at 65536 bytes.
            flength=65536;
            buffer = new byte[flength];
            flength = br.Read(buffer, 0, flength);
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
        // The position list starts at offset 131, so at least one byte of it must be present.
        if (flength < 132)
        {
            minfo.error_string = "Wrong PT2 file!";
            return false;
        }
        // Header layout: delay, positions and loop, then 32 sample pointers at offset 3, 16
        // ornament pointers at 67, the pattern table pointer at 99, a 30-byte title at 101, and
        // the position list at 131.
        delay = buffer[0x0];
        positions = buffer[0x1];
        loop = buffer[0x2];
        samples_ptr = 0x3;
        ornaments_ptr = 0x03 + 2 * 32;
        patterns_ptr = BitConverter.ToUInt16(buffer, 0x03 + 2 * 32 + 2 * 16);
        minfo.Title = enc.GetString(buffer, 0x03 + 2 * 32 + 2 * 16 + 2, 30);
        positions_ptr = 3 + 2 * 32 + 16 * 2 + 2 + 30;
        // Each of the 32 sample pointers must point inside the data read.
        for (int j = 0; j < 32; j++)
        {
            if (BitConverter.ToUInt16(buffer, samples_ptr + j * 2) >= flength)
            {
                minfo.error_string = "Wrong PT2 file!";
                return false;
            }
        }

        // The position list must end in 0xFF after exactly positions entries: with positions 3,
        // entries at 131 to 133 and 0xFF at 134 give k-131 = 3.
        for (k=positions_ptr;(k<flength)&&(buffer[k]!=0xff);k++) ;
        if ((k==flength)||(k-positions_ptr!=positions))
        {
            minfo.error_string = "Wrong PT2 file!";
            return false;
        }
        

        r = new Regex(@"[\0-\30]+");
        minfo.Title = r.Replace(minfo.Title, "");
        r = new Regex(@" *$");
        minfo.Title = r.Replace(minfo.Title, "");
        r = new Regex(@"^ *");
        minfo.Title = r.Replace(minfo.Title, "");
        r = new Regex(@" {2,}");
        minfo.Title = r.Replace(minfo.Title, " ");

        chan1.Volume = 15;
        // Note 255 marks that no note has played yet, which the portamento setup checks.
        chan1.Note = 255;
        chan2.Volume = 15;
        chan2.Note = 255;
        chan3.Volume = 15;
        chan3.Note = 255;

        minfo.loopFrame = 0;
        while (true)
        {
            // As in the PT1 reader, register 13 stays 255 unless an envelope command runs during
            // this frame's rows.
            regz[0x0d] = 255; /* envelope */

            if (--DelayCounter == 0)
            {
                position += 1;
                if (--chan1.Note_Skip_Counter < 0) //go to pattern only if none notes skip counter waiting for process
                {
                    // A 0 byte as channel 1's next command ends the pattern; a position at or past
                    // the list length ends the song.
                    if ((CurrentPosition == -1) || (buffer[chan1.Address_In_Pattern] == 0))
                    {
                        CurrentPosition += 1;
                        position = 0;

                        if (CurrentPosition >= positions)
                        {
                            break;
                        }
                        else if (CurrentPosition == loop)
                        {
                            minfo.loopFrame = i;
                        }
                        pattern = buffer[positions_ptr + CurrentPosition];
                        chan1.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + pattern * 6);
                        chan2.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + pattern * 6 + 2);
                        chan3.Address_In_Pattern = BitConverter.ToUInt16(buffer, patterns_ptr + pattern * 6 + 4);
                    }
                    PT2_PatternInterpreter(ref chan1);
                }

                if (--chan2.Note_Skip_Counter < 0)
                {
                    PT2_PatternInterpreter(ref chan2);
                }

                if (--chan3.Note_Skip_Counter < 0)
                {
                    PT2_PatternInterpreter(ref chan3);
                }

                // The reload comes after decoding, so a tempo command also sets the length of its
                // own row.
                DelayCounter = delay;
            }

            byte TempMixer = (byte)0;
            PT2_GetRegisters(ref chan1, ref TempMixer);
            PT2_GetRegisters(ref chan2, ref TempMixer);
            PT2_GetRegisters(ref chan3, ref TempMixer);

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

            regz[14] = pattern;
            regz[15] = position;

            regz.CopyTo(output, i * 16);

            i++;
            //Hack for incorrect files
            if (i>500000)
            {
                // Runaway songs are cut to 60000 frames, and read still returns true with the
                // error text set.
                minfo.error_string = "File contains serious errors!";
                i=60000;                
                Array.Resize(ref output, i * 16 + 4096);
                break;
            }
            // The array grows by 4096 bytes whenever it holds a multiple of 256 frames.
            if ((i * 16 % 4096) == 0)
            {
                Array.Resize(ref output, i * 16 + 4096);
            }
        }
        
        buffer=null;     
        minfo.frameCount = i;
        minfo.frate = 50;
        wclk = 3500000;
        minfo.chiptype = 0x5941;
        minfo.freq = wclk / 2;
        minfo.filled = true;
        // patterninfo tells the writer to clear the pattern and row values kept in registers 14
        // and 15.
        minfo.patterninfo = true;
        return true;
    }
}
