/*
 * Converts between the RSF register dump and a flat array of 16-byte register frames. read checks
 * three signature bytes, parses a header whose layout depends on the version byte, and then
 * expands the compressed stream. In that stream a two-byte mask names the registers that change
 * and their new values follow, while marker bytes repeat the current frame. write always emits
 * version 3: it patches the stream offset into the header once the strings are written, then
 * encodes each frame as a difference from the one before. In both directions, register 13 equal to
 * 0xff means no new envelope shape on that frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

//	RSF format file reader and writer.

class FileRSF
{
	/// <summary>
	/// Returns false with minfo.error_string set on a bad signature, an unknown version or an
	/// IOException. A header or string cut short raises EndOfStreamException, which is an
	/// IOException and reaches the same handler. On success output is replaced by the decoded
	/// frames.
	/// </summary>
	public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
	{
		// Clear output MusicInfo structure
		minfo.clear();
		byte b;
		try
		{
			// Check file signature
			if (br.ReadByte() != 0x52 || br.ReadByte() != 0x53 || br.ReadByte() != 0x46)
			{
				minfo.error_string = "Wrong RSF File format!";
				br.Close();
				return false;
			}

			// Check version
			b = br.ReadByte();

			int frame = 0;
			switch(b)
			{
				case 0x01:  //		Version 1;
							// Version 1 stores the frame rate in one byte; versions 2 and 3 use
							// two bytes and add a 32-bit frequency.
							minfo.frate = br.ReadByte();
							minfo.frameCount = (int)br.ReadUInt32();
							minfo.loopFrame = (int)br.ReadUInt32();
							var ascii1 = new ASCIIEncoding();
							minfo.Title = ReadNullTerminationString(br, ascii1);
							minfo.Artist = ReadNullTerminationString(br, ascii1);
							minfo.Comments = ReadNullTerminationString(br, ascii1);
							break;
				case 0x02:  //		Version 2
							minfo.frate = br.ReadUInt16();
							minfo.frameCount = (int)br.ReadUInt32();
							minfo.loopFrame = (int)br.ReadUInt32();
							minfo.freq = br.ReadUInt32();
							var ascii2 = new ASCIIEncoding();
							minfo.Title = ReadNullTerminationString(br, ascii2);
							minfo.Artist = ReadNullTerminationString(br, ascii2);
							minfo.Comments = ReadNullTerminationString(br, ascii2);
							break;
				case 0x03:  //		Version 3
							minfo.frate = br.ReadUInt16();
							// offset is an absolute file position where the register stream
							// starts, so the seek below skips any bytes between the last string
							// terminator and the stream.
							ushort offset = br.ReadUInt16();
							minfo.frameCount = (int)br.ReadUInt32();
							minfo.loopFrame = (int)br.ReadUInt32();
							minfo.freq = br.ReadUInt32();
							var ascii3 = new ASCIIEncoding();
							minfo.Title = ReadNullTerminationString(br, ascii3);
							minfo.Artist = ReadNullTerminationString(br, ascii3);
							minfo.Comments = ReadNullTerminationString(br, ascii3);
							br.BaseStream.Position = offset;
							break;
				default:    //		Unknown version
							minfo.error_string = "Wrong RSF File version!";
							return false;
			}
			// Song data end
			int sourceFileIndex = (int)br.BaseStream.Length;
			if (output != null) output = null;
			// Make output structure
			byte repeat = 0x00;
			byte tempRegData = 0x00;
			bool envShapeUpdated = false;
			// regz holds the last value of every register across frames, so each emitted frame is
			// the full state; indices 14 and 15 are never named by a mask and stay zero.
			byte[] regz = new byte[16];
			List<byte> newstream = new List<byte>();
			if (b >= 0x03)
			{
				while (br.BaseStream.Position < sourceFileIndex) // decompress file
				{
					repeat = 0;
					do
					{
						tempRegData = br.ReadByte();
						// In version 3, 0xff repeats the current frame once and 0xfe repeats it
						// the number of times given by the next byte, so fe 05 gives five frames
						// and fe 00 gives none. Repeated frames carry 0xff in register 13.
						if (tempRegData > 0xfd)
						{
							repeat = 1;
							if (tempRegData == 0xfe && br.BaseStream.Position < sourceFileIndex) repeat = br.ReadByte();
							for (byte i = 0; i < repeat; i++)
							{
								for (byte j = 0; j < 16; j++)
								{
									if (j == 13) newstream.Add(0xff);
									else newstream.Add(regz[j]);
								}
								frame++;
							}
						}
						else
							if (br.BaseStream.Position < sourceFileIndex)
						{
							// Any other byte is the high half of the mask, high byte first: 20 05
							// gives 0x2005, which names registers 0, 2 and 13, and their values
							// follow in that order.
							ushort mask = Convert.ToUInt16(br.ReadByte() + 256 * tempRegData);
							for (byte i = 0; i < 14; i++)
							{
								if ((ushort)(mask & (ushort)(1 << i)) != 0)
								{
									if (br.BaseStream.Position < sourceFileIndex) repeat = br.ReadByte();
									// Version 3 outputs a written shape even when it equals the
									// held one; versions 1 and 2 below output it only when it
									// changes.
									if (i == 13) envShapeUpdated = true;
									regz[i] = repeat;
								}
							}
							for (byte i = 0; i < 16; i++)
							{
								if (i == 0x0d)
								{
									if (envShapeUpdated == true)
									{
										newstream.Add(regz[i]);
										envShapeUpdated = false;
									}
									else newstream.Add(0xff);
								}
								else newstream.Add(regz[i]);
							}
							frame++;
						}
					}
					while (br.BaseStream.Position < sourceFileIndex);
					if (br.BaseStream.Position >= sourceFileIndex) break;
				}
			}
			else
			{
				while (br.BaseStream.Position < sourceFileIndex) // decompress file
				{
					repeat = 0x00;
					tempRegData = 0x00;
					repeat = 0;
					do
					{
						tempRegData = br.ReadByte();
						// Versions 1 and 2 have three markers: 0xff repeats once, 0xfd repeats
						// twice the next byte and 0xfe sixteen times the next byte. So fe 03
						// expands to 48 frames and fd 05 to 10, and mask high bytes stop at 0xfc.
						if (tempRegData >= 0xfd)
						{
							byte coef = 1;
							if (tempRegData == 0xfd) coef = 2;
							if (tempRegData == 0xfe) coef = 16;
							repeat = 1;
							if (tempRegData != 0xff && br.BaseStream.Position < sourceFileIndex) repeat = br.ReadByte();
							for (int k = 0; k < repeat * coef; k++)
							{
								for (int j = 0; j < 16; j++)
								{
									if (j == 13) newstream.Add(0xff);
									else newstream.Add(regz[j]);
								}
								frame++;
							}
						}
						else
							if (br.BaseStream.Position < sourceFileIndex)
						{
							ushort mask = Convert.ToUInt16(br.ReadByte() + 256 * tempRegData);
							for (byte i = 0; i < 14; i++)
							{
								if ((ushort)(mask & (ushort)(1 << i)) != 0)
								{
									if (br.BaseStream.Position < sourceFileIndex) repeat = br.ReadByte();
									if (i == 13 && repeat != regz[13]) envShapeUpdated = true;
									regz[i] = repeat;
								}
							}
							for (byte i = 0; i < 16; i++)
							{
								if (i == 0x0d)
								{
									if (envShapeUpdated == true)
									{
										newstream.Add(regz[i]);
										envShapeUpdated = false;
									}
									else newstream.Add(0xff);
								}
								else newstream.Add(regz[i]);
							}
							frame++;
						}
					}
					while (br.BaseStream.Position < sourceFileIndex);
					if (br.BaseStream.Position >= sourceFileIndex) break;
				}
			}

			output = newstream.ToArray();
			br.Close();
			// The header's frame count is lowered to the number of frames actually decoded, never
			// raised.
			if (frame < minfo.frameCount) minfo.frameCount = frame;
		}
		catch (System.IO.IOException)
		{
			minfo.error_string = "I/O Error!";
			return false;
		}
		return true;
	}

	/// <summary>
	/// Expects output to hold minfo.frameCount frames of 16 bytes; bytes 14 and 15 of each frame
	/// are not stored. Strings are written through the writer's encoding, each followed by a zero
	/// byte. Returns false only on an IOException.
	/// </summary>
	public bool write(ref BinaryWriter bw, ref byte[] output, ref MusicInfo minfo)
	{
		try
		{
			/*	Write Signature		*/
			bw.Write((byte)0x52);
			bw.Write((byte)0x53);
			bw.Write((byte)0x46);

			/* Write version 3      */
			bw.Write((byte)0x03);

			/*		Write Frame Rate	*/
			bw.Write(minfo.frate);

			/*      Write Offset (temporary)  */
			bw.Write((ushort)0);

			/*      Write Frames Count      */
			bw.Write((UInt32)minfo.frameCount);

			/*      Write Loop Frame        */
			bw.Write((UInt32)minfo.loopFrame);

			/*      Write Frequency         */
			bw.Write(minfo.freq);

			/*		Write Title				*/
			bw.Write(minfo.Title.ToCharArray());
			bw.Write((byte)0);

			/* Write Author                 */
			bw.Write(minfo.Artist.ToCharArray());
			bw.Write((byte)0);

			/* Write Comment 				*/
			if (System.Text.RegularExpressions.Regex.Match(minfo.Comments, "Bulba's AY-3-8910/12 Emulator", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Success)
				minfo.Comments = "";
			// The comment is empty here if it matched the fixed emulator banner in any letter
			// case; the cleared value also reaches the caller through minfo.
			bw.Write(minfo.Comments.ToCharArray());
			bw.Write((byte)0);

			// The header ends here. This position goes into the 16-bit field at position 6, which
			// the reader's version 3 branch seeks to.
			long offset = bw.BaseStream.Position;

			/*      Update Offset            	*/
			bw.BaseStream.Position = 6;                 //Offset field position
			bw.Write((UInt16)offset);                  //Write 2-byte offset value
			bw.BaseStream.Position = offset;

			/*
					Write compressed stream
			*/

			byte[] regz = new byte[14];

			// write first frame
			int reps = 0;
			// The first frame is a full dump: mask bytes 3f ff decode to 0x3fff, naming registers
			// 0 to 13, followed by all 14 values.
			bw.BaseStream.WriteByte(0x3f); // write mask of all regs
			bw.BaseStream.WriteByte(255);

			for (byte i = 0; i < 14; i++)
			{
				regz[i] = output[i];
				bw.BaseStream.WriteByte(regz[i]);
			}

			// compare frames
			for (int j = 1; j < minfo.frameCount; j++)
			{
				// A shape written last frame has done its retrigger, so this frame's register 13
				// is compared with "no update" and any shape in it is written again.
				regz[13] = 0xff;
				bool match = true;
				for (byte i = 0; i < 14; i++)
				{
					if (output[(j * 16) + i] != regz[i]) { match = false; }
				}
				// Runs stop at 255 so the count fits the byte after 0xfe. On the next matching
				// frame the else branch flushes fe ff, then writes mask 00 00 with no values,
				// which the reader expands to one unchanged frame.
				if (match && reps < 255)
				{
					reps++;
				}
				else
				{
					/*
						Store repeats
					*/
					if (reps == 1)
						bw.BaseStream.WriteByte(0xff);
					else if (reps > 1)
					{
						bw.BaseStream.WriteByte(0xfe);
						bw.BaseStream.WriteByte((byte)reps);
					}
					reps = 0;

					UInt16 flags = 0x0000;
					// collect difference mask bits
					// r13 value 0xff means no update
					for (byte i = 0; i < 14; i++)
					{
						if (output[(j * 16) + i] != regz[i])
						{
							// A frame whose register 13 is 0xff asks for no new shape, so that
							// register is neither flagged nor written.
							if ((i == 13) && (output[(j * 16) + i] == 0xff)) { }
							else
							{
								flags |= (UInt16)(1 << i);
							}
						}
					}
					// The mask uses bits 0 to 13, so its high byte is at most 0x3f and never
					// collides with the 0xfe and 0xff markers.
					bw.Write((byte)(flags / 256));
					bw.Write((byte)(flags % 256));

					// write different registers
					for (byte i = 0; i < 14; i++)
					{
						if (output[(j * 16) + i] != regz[i])
						{
							if ((i == (byte)13) && (output[(j * 16) + i] == (byte)255)) { }
							else
							{
								bw.BaseStream.WriteByte(output[(j * 16) + i]);
							}
						}
						// All registers are copied so the next frame is compared with this one;
						// register 13 is reset to 0xff at the top of the loop.
						regz[i] = output[(j * 16) + i];
					}
				}
			}

			// store trailing repeats
			if (reps == 1)
				bw.BaseStream.WriteByte(0xff);
			else if (reps > 1)
			{
				bw.BaseStream.WriteByte(0xfe);
				bw.BaseStream.WriteByte((byte)reps);
			}
		}
		catch (System.IO.IOException)
		{
			return false;
		}
		return true;
	}
	/// <summary>
	/// Reads single bytes, decoding each on its own, until a zero byte or until a read leaves the
	/// position at the end of the stream; in that second case the final byte is not appended.
	/// </summary>
	private static string ReadNullTerminationString(BinaryReader reader, Encoding encoding)
	{
		byte[] buffer = new byte[1];
		var stringBuilder = new StringBuilder();
		while ((buffer[0] = reader.ReadByte()) > 0 && reader.BaseStream.Position < reader.BaseStream.Length)
			stringBuilder.Append(encoding.GetString(buffer));
		return stringBuilder.ToString();
	}
	private static string ReadNullTerminationString(MemoryStream reader, Encoding encoding)
	{
		byte[] buffer = new byte[1];
		var stringBuilder = new StringBuilder();
		while ((buffer[0] = (byte)reader.ReadByte()) > 0 && reader.Position < reader.Length)
			stringBuilder.Append(encoding.GetString(buffer));
		return stringBuilder.ToString();
	}
}
