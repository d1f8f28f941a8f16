/*
 * Converts between PSG register-dump data and a flat frame array of 16 register bytes per frame,
 * reading both plain PSG and the extended EPSG variant but writing only plain PSG. read replays
 * the stream's register writes into a 16-byte shadow copy and appends a snapshot of it on each
 * end-of-frame or skip command. write compares each frame with the values last written and emits
 * only the registers that changed, folding runs of unchanged frames into skip commands. In the
 * frame array, a 255 in register 13 means the envelope shape is not rewritten in that frame, and
 * both directions keep that convention. Both methods report I/O failures through their bool
 * result.
 */
using System.Text;

class FilePSG
{
    /// <summary>
    /// Reads the header from the current stream position and fills output with frameCount*16 bytes,
    /// registers 0 to 15 per frame. A stream too short for the header throws EndOfStreamException,
    /// which derives from IOException, so it ends in the I/O error branch.
    /// </summary>
    public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
    {
        minfo.clear();
        try
        {
            int flength = (int)br.BaseStream.Length;
            minfo.epsg = false; 
            ASCIIEncoding ae = new ASCIIEncoding();
            minfo.FileType = ae.GetString(br.ReadBytes(3));
            byte verByte = br.ReadByte();
            if (minfo.FileType == "EPS") //ExtendedPSG
            {
                minfo.FileType="PSG";
                // An extended file has four letters before the marker byte, so the byte just read
                // was the fourth letter and the marker is the next byte. FileType stays the short
                // name until after the shared check below, so that check accepts both variants.
                verByte=br.ReadByte();
                minfo.epsg=true;
            }   
            // The marker byte must be 26, and the file must be at least as long as the 16-byte
            // header that frame data is read after.
            if ((minfo.FileType != "PSG") || (verByte!=26) || (flength<16))
            {
                minfo.error_string = "Unknown PSG filetype!"+"\r\n"+"Wrong file format!";
                br.Close();
                return false;
            }
            if (minfo.epsg == true)
            {
                minfo.FileType = "EPSG";
            }
            
           // Defaults are 50 frames per second and no loop point, unless the header below supplies
           // a usable rate.
           minfo.frate = 50;
           minfo.loopFrame = 0;
           minfo.frameCount = 0; 
           minfo.version=br.ReadByte();
           if (minfo.epsg == true)
           {
                // The extended header holds a 32-bit value here in place of the rate byte, so the
                // rate stays at 50.
                minfo.epsg_tacts = br.ReadUInt32();
           }
           else
           {
                byte fRate = br.ReadByte();
                //Possible uninitialized frame rate for old PSGPlay players, we will just ignore it...
                if ((minfo.version >= 10) && (fRate >=50))
                {
                    minfo.frate = fRate;
                }
           }
           // Running register state: each write updates it, and each emitted frame copies it, so
           // registers not written carry their last value into later frames.
           byte[] regz = new byte[16];
           List<byte> frames=new List<byte>();
           br.BaseStream.Position = 16;
           // Set when register 13 receives a value different from the one it held, and cleared
           // when a frame carries it; frames without it get 255 so the envelope is not restarted.
           bool rt13f = false;
           // Marks a 0xFF frame terminator just read, so the snapshot is appended before the rest
           // of this record is handled.
           bool epsg_gos = false;
           if (minfo.epsg == true)
           {
                // Extended records: 0xFF ends a frame, 0xFE plus a count byte adds count*4
                // unchanged frames, and any other byte is a register number followed by its value
                // and three more bytes that are read and discarded, five bytes per write.
                while (br.BaseStream.Position < flength)
                {
                    byte reg = 200;
                    byte r = 0;
                    if (br.BaseStream.Position < flength) reg = br.ReadByte();
                    if (reg == 0xff)
                    {
                        epsg_gos = true;
                    }
                    {
                        if (epsg_gos) //Put all register array on output as singlw frame (not maning is not a loop repeat!)
                        {
                            for (int j = 0; j < 16; j++)
                            {
                                if (j == 13)
                                {
                                    if (rt13f == true)
                                    {
                                        frames.Add(regz[j]); //only changed registers
                                        rt13f=false; //funct once per change only
                                    }
                                    else
                                    {
                                        frames.Add(255); //no changes   
                                    }
                                }
                                else
                                {
                                    frames.Add(regz[j]);
                                }
                            }
                            minfo.frameCount++;
                            epsg_gos = false;
                        }

                        if (reg == 0xfe)
                        {
                            // The guarded reads keep a truncated last record from throwing; a
                            // missing count leaves r at 0, which adds no frames.
                            if (br.BaseStream.Position < flength) r = br.ReadByte();
                            if (r > 0)
                            {
                                // Counts are in blocks of four: 0xFE 3 yields 12 frames, each a
                                // copy of the current registers with register 13 set to 255.
                                for (int j = 0; j < r * 4; j++)
                                {
                                    for (int i = 0; i < 16; i++)
                                    {
                                        if (i == 13)
                                        {
                                            frames.Add(255);
                                        }
                                        else
                                        {
                                            frames.Add(regz[i]);
                                        }
                                    }
                                    minfo.frameCount++;
                                }
                            }
                        }
                        else if (reg != 0xff)
                        {
                            if (br.BaseStream.Position < flength) r = br.ReadByte();
                            // Only a changed value raises the flag; writing register 13 with the
                            // value it already holds leaves it clear.
                            if ((reg == 13) && (r != regz[13])) rt13f = true ;
                            // Register numbers 16 and above consume their value byte but leave
                            // regz unchanged.
                            if (reg < 16) regz[reg] = r;
                            if (br.BaseStream.Position < flength) _ = br.ReadByte(); 
                            if (br.BaseStream.Position < flength) _ = br.ReadByte(); 
                            if (br.BaseStream.Position < flength) _ = br.ReadByte(); 
                        }
                    }          
                }
           }
           // After extended data the stream is already at its end, so this loop runs only for
           // plain PSG. Plain data uses the same 0xFF and 0xFE commands, but a register write is
           // just two bytes: register, then value.
           if (br.BaseStream.Position < flength)
           {
                byte reg=200;
                byte r = 0;

                do
                {
                    if (br.BaseStream.Position < flength) reg = br.ReadByte();
                    if (reg == 0xfe) //skip, 
                    {
                        if (br.BaseStream.Position < flength) r = br.ReadByte();
                        if (r > 0)
                        {
                            for (int j = 0; j < r * 4; j++)
                            {
                                for (int i = 0; i < 16; i++)
                                {
                                    if (i == 13)
                                    {
                                        frames.Add(255);
                                    }
                                    else
                                    {
                                        frames.Add(regz[i]);
                                    }
                                }
                                minfo.frameCount++;
                            }
                        }
                    }
                    else
                    {
                        if (reg == 0xff)
                        {
                            // As in the extended path, register 13 carries its real value only in
                            // the first frame after it changed.
                            for (int i = 0; i < 16; i++)
                            {
                                if (i == 13)
                                {
                                    if (rt13f == true)
                                    {
                                        frames.Add(regz[i]); //only changed registers
                                        rt13f=false; //funct once per change only
                                    }
                                    else
                                    {
                                        frames.Add(255); //no changes   
                                    }
                                }
                                else
                                {
                                    frames.Add(regz[i]);
                                }
                            }
                            minfo.frameCount++;
                       }
                       else
                       {
                            if (br.BaseStream.Position < flength) r = br.ReadByte();
                            if ((reg == 13) && (r != regz[13])) rt13f = true ;
                            if (reg < 16) regz[reg] = r;
                       }
                    }          
                }
                while (br.BaseStream.Position < flength);
           }
           // Register writes after the last 0xFF or 0xFE are not turned into a frame, because only
           // those commands append frames.
           output = frames.ToArray();
        }
        catch (IOException)
        {
            minfo.error_string = "I/O Error!";
            return false;
        }
        return true;

    }

    /// <summary>
    /// Encodes frameCount frames of output as plain PSG with header revision 10 and minfo.frate, so
    /// read gets the same rate back when it is 50 or more. The writer is left open.
    /// </summary>
    public bool write(ref BinaryWriter bw, ref byte[] output, ref MusicInfo minfo)
    {
        try
        {
            byte[] odata = output;
            // In pattern data, registers 14 and 15 hold the pattern and row numbers, and the row
            // changes on every row. Zeroing them in a copy keeps them from counting as register
            // changes, which would break runs of skipped frames, and leaves the caller's array
            // unchanged.
            if (minfo.patterninfo == true) //create non-pattern copy and set non-silent state on pattern anf position registers on all rames
            {
                odata = (byte[])output.Clone();
                for (int i=0;i<minfo.frameCount;i++)
                {
                    odata[i*16+14]=0;  //Pattern register
                    odata[i*16+15]=0;  //Position register               
                }
            }
            // Four marker bytes, revision, rate and ten zeros make the 16-byte header that read
            // skips before the frame data.
            bw.Write((byte)0x50); //P
            bw.Write((byte)0x53); //S
            bw.Write((byte)0x47); //G
            bw.Write((byte)0x1a); //DOS Way
            bw.Write((byte)10);   //Header revision
            bw.Write((byte)minfo.frate); //freq
            for (int i = 0; i < 10; i++) //Clean service data
            {
                bw.Write((byte)0);
            }
            //first frame as is
            byte[] last_values=new byte[16];
            // The first frame writes all 16 registers so playback starts from a known state, and
            // last_values records them for later comparisons. Frame 0 must exist because
            // odata[0..15] is read unconditionally. A 255 in register 13 is the no-change marker
            // rather than a value, so 0 is written and remembered instead.
            for (byte j = 0; j < 16; j++)
            {
                bw.BaseStream.WriteByte(j);
                //Anti-13 register value
                if ((j == 13) && (odata[j] == 0xff))
                {
                    last_values[j] = 0;
                }
                else
                {
                    last_values[j] = odata[j];
                }
                bw.BaseStream.WriteByte(last_values[j]);
            }
            bw.BaseStream.WriteByte(0xff);

            //all other frames
            ushort skip_counter = 0;
            // skip_counter holds how many frames matching last_values are pending. It stops at
            // 1020 (255*4) so the block count fits the single count byte of 0xFE.
            for (int i = 1; i < minfo.frameCount; i++)
            {
                bool same = true;
                for (byte j = 0; j < 16; j++)
                {
                    // A 255 in register 13 never makes a frame differ, because it asks for no
                    // envelope write.
                    if ((j == 13) && (odata[i * 16 + j] == 255)) continue; //Ignor Reg13 if 255
                    if (odata[i * 16 + j] != last_values[j]) { same = false; }
                }
                //skip max opt
                if ((same == true) && (skip_counter < 255 * 4))
                {
                    skip_counter += 1;
                    continue;
                }
                else
                {
                    // A flush splits the pending run into 0xFE blocks of four and single 0xFF
                    // frames: 7 pending frames become 0xFE 1 followed by three 0xFF bytes, which
                    // read expands back into 4+3 frames. When the cap is reached, the current
                    // frame is itself unchanged, so after 0xFE 255 only its terminator follows.
                    byte skipBlocks = (byte)(skip_counter / 4);
                    if (skipBlocks > 0)
                    {
                        bw.BaseStream.WriteByte(0xfe);
                        bw.BaseStream.WriteByte(skipBlocks);
                    }
                    byte skipFrames = (byte)(skip_counter % 4);
                    if (skipFrames > 0)
                    {
                        for (int j = 0; j < skipFrames; j++)
                        {
                            bw.BaseStream.WriteByte(0xff);
                        }
                    }
                    // Only registers that differ from last_values are written as register/value
                    // pairs; the frame still ends in 0xFF when none differ.
                    for (byte j = 0; j < 16; j++) //New filling on new non-zero frame
                    {
                        if ((j == 13) && (odata[i * 16 + j] == 255)) continue; //Reg13 255 is no change
                        if (odata[i * 16 + j] != last_values[j])
                        {
                            bw.BaseStream.WriteByte(j);
                            last_values[j] = odata[i * 16 + j];
                            bw.BaseStream.WriteByte(last_values[j]);
                        }
                    }
                    bw.BaseStream.WriteByte(0xff);
                    skip_counter = 0;
                    continue;
                }
            }
            //Last skips
            if (skip_counter > 0)
            {
                // Trailing unchanged frames are flushed the same way, so the output keeps the full
                // frame count.
                byte skipBlocks = (byte)(skip_counter / 4);
                if (skipBlocks > 0)
                {
                   bw.BaseStream.WriteByte(0xfe);
                   bw.BaseStream.WriteByte(skipBlocks);
                }
                byte skipFrames = (byte)(skip_counter % 4);
                if (skipFrames > 0)
                { 
                   for (int j = 0; j < skipFrames; j++)
                   {
                        bw.BaseStream.WriteByte(0xff);
                   }
                }
            }

        }
        catch (IOException)
        {
            /* something wrong...  */
            return false;
        }
        return true;  
    }
}
