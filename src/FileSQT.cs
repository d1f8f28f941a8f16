/*
 * Renders an SQT module into 16-byte register frames by running its player one frame at a time.
 * read loads the file into the static buffer, checks the header and rebases every stored address
 * by subtracting offset_ptr. On each frame the line delay counts down. When it expires, the next
 * position-list entry is loaded if the patterns are used up, and then each channel's pattern
 * interpreter consumes one line. Next, SQT_GetRegisters advances each channel's sample and
 * ornament into tone, amplitude, noise and mixer values. All player state is static, and the calls
 * always run in channel order C, B, A.
 */
using System;
using System.Collections.Generic;
using System.IO;

//	SQT format file reader

class FileSQT
{
	/// <summary>
	/// buffer holds the whole file. delay is the number of frames per pattern line and DelayCounter
	/// counts it down. Lines_Counter counts the lines left in the current patterns. position and
	/// pattern go into bytes 15 and 14 of each frame.
	/// </summary>
	private static byte[] buffer;
	private static int delay;
	private static int DelayCounter;
	static ushort patterns_ptr;
	static ushort ornaments_ptr;
	static ushort positions_ptr;
	static ushort samples_ptr;
	static int flength;
	static int Lines_Counter;
	static SQT_Channel_Parameters SQT_A;
	static SQT_Channel_Parameters SQT_B;
	static SQT_Channel_Parameters SQT_C;
	static ushort offset_ptr;
	static byte position;
	static byte pattern;
	static byte[] regz;
	/// <summary>
	/// Runs effect command a with the byte after Ptr as its parameter, leaving Ptr on that
	/// parameter. If chan.b6ix0 is set, the pattern address moves past the parameter and the flag
	/// is cleared. Commands 1 to 6 act only when chan.b4ix0, taken from bit 7 of the position
	/// entry, is set.
	/// </summary>
	void SQT_Call_LC1D1(ref SQT_Channel_Parameters chan, ref ushort Ptr, byte a)
	{
		Ptr = (ushort)unchecked(Ptr + 1);
		if (chan.b6ix0)
		{
			chan.Address_In_Pattern = ((ushort)(Ptr + 1));
			chan.b6ix0 = false;
		}
		switch (a)
		{
			case 1:
				if (chan.b4ix0)
				{
					chan.Volume = (byte)(buffer[Ptr] & 15);
					return;
				}
				break;
			// Volume arithmetic wraps instead of clamping: 14 plus 3 gives 1.
			case 2:
				if (chan.b4ix0)
				{
					chan.Volume = (byte)((byte)(chan.Volume + buffer[Ptr]) & 15);
					return;
				}
				break;
			case 3:
				if (chan.b4ix0)
				{
					SQT_A.Volume = buffer[Ptr];
					SQT_B.Volume = buffer[Ptr];
					SQT_C.Volume = buffer[Ptr];
					return;
				}
				break;
			case 4:
				if (chan.b4ix0)
				{
					SQT_A.Volume += buffer[Ptr];
					SQT_A.Volume &= 15;
					SQT_B.Volume += buffer[Ptr];
					SQT_B.Volume &= 15;
					SQT_C.Volume += buffer[Ptr];
					SQT_C.Volume &= 15;
					return;
				}
				break;
			case 5:
				if (chan.b4ix0)
				{
					DelayCounter = buffer[Ptr] & 31;
					// A masked value of 0 means 32, so a line lasts 1 to 32 frames.
					if (DelayCounter == 0)
					{
						DelayCounter = 32;
					}
					delay = DelayCounter;
					return;
				}
				break;
			case 6:
				if (chan.b4ix0)
				{
					DelayCounter += buffer[Ptr];
					DelayCounter &= 31;
					if (DelayCounter == 0)
					{
						DelayCounter = 32;
					}
					delay = DelayCounter;
					return;
				}
				break;
			case 7:
				chan.Current_Ton_Sliding = 0;
				chan.Gliss = true;
				// Commands 7 and 8 start a slide from zero whose step is subtracted or added on
				// every frame.
				chan.Ton_Slide_Step = -buffer[Ptr];
				return;
			case 8:
				chan.Current_Ton_Sliding = 0;
				chan.Gliss = true;
				chan.Ton_Slide_Step = buffer[Ptr];
				return;
			default:
				// Every other number, including 0 and 9 to 15, sets envelope shape (a-1)&15 and
				// puts the parameter into register 11: command 9 gives shape 8, and 0 gives 15.
				chan.Envelope_Enabled = true;
				regz[13] = (byte)(a - 1 & 15);
				regz[11] = buffer[Ptr];
				break;
		}
	}
	/// <summary>
	/// Handles the byte after a note and leaves Ptr past everything it consumed. A byte up to 127
	/// is a command whose parameter follows. In a higher byte, bits 1 to 5 give a sample, and bit 6
	/// means the next byte carries an ornament in its high nibble (plus 16 when bit 0 is set) and a
	/// command in its low nibble. For example, c5 23 selects sample 2, ornament 18 and command 3.
	/// </summary>
	void SQT_Call_LC283(ref SQT_Channel_Parameters chan, ref ushort Ptr)
	{
		byte b = buffer[Ptr];
		if (b <= 127)
		{
			SQT_Call_LC1D1(ref chan, ref Ptr, b);
		}
		else
		{
			// Sample 0 keeps the current one. A new sample starts at its first row with 32 ticks
			// and clears the envelope, ornament and slide; its table entry is a stored address, so
			// offset_ptr is subtracted.
			if ((b >> 1 & 31) != 0)
			{
				chan.Envelope_Enabled = false;
				chan.Ornament_Enabled = false;
				chan.Gliss = false;
				chan.Enabled = true;
				chan.SamplePointer = (ushort)(BitConverter.ToUInt16(buffer, (b >> 1 & 31) * 2 + samples_ptr) - offset_ptr);
				chan.Point_In_Sample = (ushort)(chan.SamplePointer + 2);
				chan.Sample_Tik_Counter = 32;
				chan.MixNoise = true;
				chan.MixTon = true;
			}
			if ((b & 64) != 0)
			{
				byte ornament = (byte)(buffer[Ptr + 1] >> 4);
				if ((b & 1) != 0)
				{
					ornament |= 16;
				}
				if (ornament != 0)
				{
					chan.OrnamentPointer = (ushort)(BitConverter.ToUInt16(buffer, ornament * 2 + ornaments_ptr) - offset_ptr);
					chan.Point_In_Ornament = (ushort)(chan.OrnamentPointer + 2);
					chan.Ornament_Tik_Counter = 32;
					chan.Ornament_Enabled = true;
				}
				Ptr = (ushort)unchecked(Ptr + 1);
				if ((buffer[Ptr] & 15) != 0)
				{
					this.SQT_Call_LC1D1(ref chan, ref Ptr, (byte)(buffer[Ptr] & 15));
				}
			}
		}
		Ptr = (ushort)unchecked(Ptr + 1);
	}

	/// <summary>
	/// Tone register values for notes 0 to 95; SQT_GetRegisters clamps any note outside that range
	/// to 95.
	/// </summary>
	static readonly ushort[] SQT_Table = new ushort[]{
		3421,
		3228,
		3047,
		2876,
		2715,
		2562,
		2419,
		2283,
		2155,
		2034,
		1920,
		1812,
		1710,
		1614,
		1524,
		1438,
		1359,
		1281,
		1209,
		1141,
		1077,
		1017,
		960,
		906,
		855,
		807,
		762,
		719,
		679,
		641,
		605,
		571,
		539,
		508,
		480,
		453,
		428,
		404,
		381,
		360,
		339,
		320,
		302,
		285,
		269,
		254,
		240,
		226,
		214,
		202,
		190,
		180,
		170,
		160,
		151,
		143,
		135,
		127,
		120,
		113,
		107,
		101,
		95,
		90,
		85,
		80,
		76,
		71,
		67,
		64,
		60,
		57,
		53,
		50,
		48,
		45,
		42,
		40,
		38,
		36,
		34,
		32,
		30,
		28,
		27,
		25,
		24,
		22,
		21,
		20,
		19,
		18,
		17,
		16,
		15,
		14
	};
	/// <summary>
	/// Consumes one pattern line for a channel. While ix21 counts down, the line is empty, or, with
	/// b7ix0 set, the note byte saved in ix27 is replayed with b6ix0 cleared so that
	/// Address_In_Pattern stays put. Otherwise the byte at Address_In_Pattern decides what happens:
	/// 0 to 95 is a note, 96 to 110 a command, 111 to 127 a rest, 128 to 159 a note shift, 160 to
	/// 191 a line-skip count, and 192 and up a sample.
	/// </summary>
	void SQT_PatternInterpreter(ref SQT_Channel_Parameters chan)
	{
		ushort ptr = 0;
		if (chan.ix21 != 0)
		{
			(chan.ix21)--;
			if (chan.b7ix0)
			{
				ptr = chan.ix27;
				chan.b6ix0 = false;
				// A note at ix27 is skipped and the bytes after it are replayed; a sample byte
				// restarts that sample.
				if (buffer[ptr] <= 127)
				{
					ptr++;
					this.SQT_Call_LC283(ref chan, ref ptr);
					return;
				}
				chan.Envelope_Enabled = false;
				chan.Ornament_Enabled = false;
				chan.Gliss = false;
				chan.Enabled = true;
				chan.SamplePointer = (ushort)(BitConverter.ToUInt16(buffer, (buffer[ptr] & 31) * 2 + samples_ptr) - offset_ptr);
				chan.Point_In_Sample = (ushort)(chan.SamplePointer + 2);
				chan.Sample_Tik_Counter = 32;
				chan.MixNoise = true;
				chan.MixTon = true;
			}
			return;
		}
		ptr = chan.Address_In_Pattern;
		chan.b6ix0 = true;
		chan.b7ix0 = false;
		byte b = buffer[ptr];
		if (b <= 95)
		{
			chan.Note = b;
			chan.ix27 = ptr;
			ptr++;
			this.SQT_Call_LC283(ref chan, ref ptr);
			// No command has moved the pattern address, so the position after the note's bytes is
			// stored.
			if (chan.b6ix0)
			{
				chan.Address_In_Pattern = ptr;
				return;
			}
		}
		else
		{
			if (b <= 110)
			{
				// 96 to 110 become commands 0 to 14, so byte 105 runs command 9.
				b -= 96;
				this.SQT_Call_LC1D1(ref chan, ref ptr, b);
				return;
			}
			if (b <= 127)
			{
				chan.MixNoise = false;
				chan.MixTon = false;
				chan.Enabled = false;
				if (b != 111)
				{
					this.SQT_Call_LC1D1(ref chan, ref ptr, (byte)(b - 111));
					return;
				}
				chan.Address_In_Pattern = (ushort)unchecked(ptr + 1);
				return;
			}
			else if (b <= 191)
			{
				chan.Address_In_Pattern = (ushort)unchecked(ptr + 1);
				if (b <= 159)
				{
					// Bit 4 sets the direction: 0x83 adds 3 to the note and 0x93 subtracts 3.
					if ((b & 16) == 0)
					{
						chan.Note += (byte)(b & 15);
					}
					else
					{
						chan.Note -= (byte)(b & 15);
					}
				}
				else
				{
					// The low nibble is the number of following lines to pass over. Without bit 4
					// those lines do nothing; with it and a nonzero count, this line and each of
					// those lines replay the note.
					chan.ix21 = (byte)(b & 15);
					if ((b & 16) == 0)
					{
						return;
					}
					if (chan.ix21 != 0)
					{
						chan.b7ix0 = true;
					}
				}
				ptr = chan.ix27;
				chan.b6ix0 = false;
				if (buffer[ptr] <= 127)
				{
					ptr++;
					this.SQT_Call_LC283(ref chan, ref ptr);
					return;
				}
				chan.Envelope_Enabled = false;
				chan.Ornament_Enabled = false;
				chan.Gliss = false;
				chan.Enabled = true;
				chan.SamplePointer = (ushort)(BitConverter.ToUInt16(buffer, (buffer[ptr] & 31) * 2 + samples_ptr) - offset_ptr);
				chan.Point_In_Sample = (ushort)(chan.SamplePointer + 2);
				chan.Sample_Tik_Counter = 32;
				chan.MixNoise = true;
				chan.MixTon = true;
				return;
			}
			else
			{
				// The sample byte is recorded in ix27 so that later replays restart the same
				// sample.
				chan.Address_In_Pattern = (ushort)unchecked(ptr + 1);
				chan.ix27 = ptr;
				chan.Envelope_Enabled = false;
				chan.Ornament_Enabled = false;
				chan.Gliss = false;
				chan.Enabled = true;
				chan.SamplePointer = (ushort)(BitConverter.ToUInt16(buffer, (buffer[ptr] & 31) * 2 + samples_ptr) - offset_ptr);
				chan.Point_In_Sample = (ushort)(chan.SamplePointer + 2);
				chan.Sample_Tik_Counter = 32;
				chan.MixNoise = true;
				chan.MixTon = true;
			}
		}
	}
	/// <summary>
	/// Produces one frame's values for a channel and steps its sample and ornament. TempMixer is
	/// shifted before this channel sets noise bit 3 and tone bit 0, so the order C, B, A leaves A
	/// in bits 3 and 0, B in 4 and 1, and C in 5 and 2.
	/// </summary>
	void SQT_GetRegisters(ref SQT_Channel_Parameters chan, ref byte TempMixer)
	{
		TempMixer = (byte)(TempMixer << 1);
		if (chan.Enabled)
		{
			byte firstByte = buffer[chan.Point_In_Sample];
			chan.Amplitude = (byte)(firstByte & 15);
			if (chan.Amplitude != 0)
			{
				// The channel volume is subtracted, and an underflow becomes 0: amplitude 12 with
				// volume 3 gives 9, while 2 with volume 5 gives 0. A zero amplitude with the
				// envelope on becomes 16.
				chan.Amplitude -= chan.Volume;
				if (chan.Amplitude > 15)
				{
					chan.Amplitude = 0;
				}
			}
			else if (chan.Envelope_Enabled)
			{
				chan.Amplitude = 16;
			}
			byte secondByte = buffer[chan.Point_In_Sample + 1];
			if ((secondByte & 32) != 0)
			{
				TempMixer |= 8;
				// Noise is the first byte's high nibble times two, plus one when the second byte's
				// bit 7 is set. The last channel in order with noise on sets register 6.
				byte noise = (byte)((firstByte & 240) >> 3);
				if ((sbyte)secondByte < 0)
				{
					noise += 1;
				}
				regz[6] = noise;
			}
			if ((secondByte & 64) != 0)
			{
				TempMixer |= 1;
			}
			int note = chan.Note;
			if (chan.Ornament_Enabled)
			{
				// Ornament entries are signed note offsets. When the count runs out, the ornament
				// loops from entry buffer[OrnamentPointer] for buffer[OrnamentPointer+1] ticks; if
				// that first byte is 32, the sample's loop bytes are used instead.
				note += (sbyte)buffer[chan.Point_In_Ornament];
				if (--chan.Ornament_Tik_Counter == 0)
				{
					if (buffer[chan.OrnamentPointer] != 32)
					{
						chan.Ornament_Tik_Counter = buffer[chan.OrnamentPointer + 1];
						chan.Point_In_Ornament = (ushort)(chan.OrnamentPointer + 2 + buffer[chan.OrnamentPointer]);
					}
					else
					{
						chan.Ornament_Tik_Counter = buffer[chan.SamplePointer + 1];
						chan.Point_In_Ornament = (ushort)(chan.OrnamentPointer + 2 + buffer[chan.SamplePointer]);
					}
				}
				else
				{
					chan.Point_In_Ornament += 1;
				}
			}
			note += chan.Transposit;
			if (note > 95 || note < 0)
			{
				note = 95;
			}
			if ((secondByte & 16) == 0)
			{
				// The 12-bit offset comes from the second byte's low nibble and the third byte,
				// and bit 4 chooses subtract or add: note 0 with bytes 01 10 gives 3421 - 0x110 =
				// 3149.
				chan.Ton = (ushort)(SQT_Table[note] - ((secondByte & 15) << 8 | buffer[chan.Point_In_Sample + 2]));
			}
			else
			{
				chan.Ton = (ushort)(SQT_Table[note] + ((secondByte & 15) << 8 | buffer[chan.Point_In_Sample + 2]));
			}
			// A sample plays 32 rows of 3 bytes, then loops from row buffer[SamplePointer] for
			// buffer[SamplePointer+1] rows. A loop row of 32 switches the channel and its ornament
			// off.
			if (--chan.Sample_Tik_Counter == 0)
			{
				chan.Sample_Tik_Counter = buffer[chan.SamplePointer + 1];
				if (buffer[chan.SamplePointer] == 32)
				{
					chan.Enabled = false;
					chan.Ornament_Enabled = false;
				}
				chan.Point_In_Sample = (ushort)(chan.SamplePointer + 2 + buffer[chan.SamplePointer] * 3);
			}
			else
			{
				chan.Point_In_Sample += 3;
			}
			if (chan.Gliss)
			{
				// The slide is added before it grows, so with step 4 the frames add 0, 4, 8 and so
				// on.
				chan.Ton = (ushort)(chan.Ton + chan.Current_Ton_Sliding);
				chan.Current_Ton_Sliding += chan.Ton_Slide_Step;
				return;
			}
		}
		else
		{
			chan.Amplitude = 0;
		}
	}

	/// <summary>
	/// The header is six little-endian words: the total length, which must equal the file length,
	/// then the addresses of the samples, ornaments, patterns, position list and loop entry.
	/// Returns false with minfo.error_string set on an I/O error, a failed header check, or an
	/// index or argument exception while playing.
	/// </summary>
	public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
	{
		SQT_A = new SQT_Channel_Parameters();
		SQT_B = new SQT_Channel_Parameters();
		SQT_C = new SQT_Channel_Parameters();
		regz = new byte[16];
		// Clear output MusicInfo structure
		minfo.clear();

		try
		{
			flength = (int)br.BaseStream.Length;
			buffer = new byte[flength];
			br.Read(buffer, 0, flength);
			br.Close();
		}
		catch (System.IO.IOException)
		{
			minfo.error_string = "I/O Error!";
			return false;
		}
		// Make output structure
		output = new byte[4096];
		int index = 0;
		if (flength < 12)
		{
			minfo.error_string = "Wrong SQT file!";
			return false;
		}
		int length = BitConverter.ToUInt16(buffer, 0);
		if (flength != length)
		{
			minfo.error_string = "Wrong SQT file!";
			return false;
		}
		// The samples table sits at file offset 10, so its address minus 10 is the load offset: a
		// samples address of 0x6A0A gives offset_ptr 0x6A00, and an ornaments address of 0x6B00
		// then becomes index 0x100.
		offset_ptr = (ushort)(BitConverter.ToUInt16(buffer, 2) - 10);
		samples_ptr = 10;
		ornaments_ptr = (ushort)(BitConverter.ToUInt16(buffer, 4) - offset_ptr);
		patterns_ptr = (ushort)(BitConverter.ToUInt16(buffer, 6) - offset_ptr);
		positions_ptr = (ushort)(BitConverter.ToUInt16(buffer, 8) - offset_ptr);
		var loop = (ushort)(BitConverter.ToUInt16(buffer, 10) - offset_ptr);
		// The subtraction is unsigned 16-bit, so an address below offset_ptr wraps high and also
		// fails this check.
		if (ornaments_ptr >= flength || patterns_ptr >= flength || positions_ptr >= flength || loop >= flength)
		{
			minfo.error_string = "Wrong SQT file structure!";
			return false;
		}
		Lines_Counter = 1;
		delay = 1;
		DelayCounter = 1;
		// Loop Frame = 0
		minfo.loopFrame = 0;
		bool loopFound = false;
		try
		{
		while (true)
		{
			if (positions_ptr >= flength)
			{
				minfo.error_string = "Wrong SQT file structure!";
				return false;
			}
			// Register 13 stays 0xff, meaning no new shape, unless a command on this frame writes
			// one.
			regz[13] = 255;
			if (--DelayCounter <= 0)
			{
				DelayCounter = delay;
				position += 1;
				if (--Lines_Counter <= 0)
				{
					position = 0;
					// An entry is seven bytes: a pattern byte and a volume/transpose byte for each
					// of C, B and A, then the delay. A pattern byte of 0 ends the song. Bit 7
					// enables commands 1 to 6, and the remaining bits give the pattern index.
					if (buffer[positions_ptr] == 0)
					{
						break;
					}
					if (!loopFound && loop == positions_ptr)
					{
						loopFound = true;
						minfo.loopFrame = index;
					}
					SQT_C.b4ix0 = ((sbyte)buffer[positions_ptr] < 0);
					SQT_C.Address_In_Pattern = (ushort)(BitConverter.ToUInt16(buffer, (byte)(buffer[positions_ptr] * 2) + patterns_ptr) - offset_ptr);
					int patternSum = (byte)(buffer[positions_ptr] * 2);
					// A pattern's first byte is its line count; only channel C's count is read,
					// and B and A step past theirs.
					Lines_Counter = buffer[SQT_C.Address_In_Pattern++];
					positions_ptr += 1;
					SQT_C.Volume = (byte)(buffer[positions_ptr] & 15);
					// The high nibble is a signed transpose, so a byte E3 gives volume 3 and
					// transpose -2.
					SQT_C.Transposit = (sbyte)(buffer[positions_ptr] >> 4);
					if ((SQT_C.Transposit & 8) != 0)
					{
						SQT_C.Transposit = (sbyte)(SQT_C.Transposit | 0xF0);
					}
					positions_ptr += 1;
					SQT_C.ix21 = 0;
					if (buffer[positions_ptr] == 0)
					{
						break;
					}
					if (!loopFound && loop == positions_ptr)
					{
						loopFound = true;
						minfo.loopFrame = index;
					}
					SQT_B.b4ix0 = ((sbyte)buffer[positions_ptr] < 0);
					SQT_B.Address_In_Pattern = (ushort)(BitConverter.ToUInt16(buffer, (byte)(buffer[positions_ptr] * 2) + patterns_ptr) - offset_ptr);
					patternSum += (byte)(buffer[positions_ptr] * 2);
					SQT_B.Address_In_Pattern += 1;
					positions_ptr += 1;
					SQT_B.Volume = (byte)(buffer[positions_ptr] & 15);
					SQT_B.Transposit = (sbyte)(buffer[positions_ptr] >> 4);
					if ((SQT_B.Transposit & 8) != 0)
					{
						SQT_B.Transposit = (sbyte)(SQT_B.Transposit | 0xF0);
					}
					positions_ptr += 1;
					SQT_B.ix21 = 0;
					if (buffer[positions_ptr] == 0)
					{
						break;
					}
					if (!loopFound && loop == positions_ptr)
					{
						loopFound = true;
						minfo.loopFrame = index;
					}
					SQT_A.b4ix0 =  ((sbyte)buffer[positions_ptr] < 0);
					SQT_A.Address_In_Pattern = (ushort)(BitConverter.ToUInt16(buffer, (byte)(buffer[positions_ptr] * 2) + patterns_ptr) - offset_ptr);
					patternSum += (byte)(buffer[positions_ptr] * 2);
					SQT_A.Address_In_Pattern += 1;
					positions_ptr += 1;
					SQT_A.Volume = (byte)(buffer[positions_ptr] & 15);
					SQT_A.Transposit = ((sbyte)(buffer[positions_ptr] >> 4));
					if ((SQT_A.Transposit & 8) != 0)
					{
						SQT_A.Transposit = (sbyte)(SQT_A.Transposit | 0xF0);
					}
					positions_ptr += 1;
					SQT_A.ix21 = 0;
					// The sum of the three pattern indices, truncated to a byte, becomes byte 14
					// of each frame.
					pattern = (byte)(patternSum / 2);
					delay = buffer[positions_ptr++];
					DelayCounter = delay;
				}
				this.SQT_PatternInterpreter(ref SQT_C);
				this.SQT_PatternInterpreter(ref SQT_B);
				this.SQT_PatternInterpreter(ref SQT_A);
			}
			byte TempMixer = 0;
			this.SQT_GetRegisters(ref SQT_C, ref TempMixer);
			this.SQT_GetRegisters(ref SQT_B, ref TempMixer);
			this.SQT_GetRegisters(ref SQT_A, ref TempMixer);
			// -(TempMixer+1) equals ~TempMixer, making the bits active-low: 0x09 gives 0x36.
			TempMixer = (byte)(-(TempMixer + 1) & 63);
			// A channel silenced by a rest byte keeps its noise and tone bits at 1 until a sample
			// restarts it.
			if (!SQT_A.MixNoise)
			{
				TempMixer |= 8;
			}
			if (!SQT_A.MixTon)
			{
				TempMixer |= 1;
			}
			if (!SQT_B.MixNoise)
			{
				TempMixer |= 16;
			}
			if (!SQT_B.MixTon)
			{
				TempMixer |= 2;
			}
			if (!SQT_C.MixNoise)
			{
				TempMixer |= 32;
			}
			if (!SQT_C.MixTon)
			{
				TempMixer |= 4;
			}
			regz[0] = (byte)(SQT_A.Ton);
			regz[1] = (byte)(SQT_A.Ton >> 8 & 15);
			regz[2] = (byte)(SQT_B.Ton);
			regz[3] = (byte)(SQT_B.Ton >> 8 & 15);
			regz[4] = (byte)(SQT_C.Ton);
			regz[5] = (byte)((SQT_C.Ton >> 8) & 15);
			regz[7] = TempMixer;
			regz[8] = SQT_A.Amplitude;
			regz[9] = SQT_B.Amplitude;
			regz[10] = SQT_C.Amplitude;
			regz[14] = pattern;
			regz[15] = position;
			regz.CopyTo(output, index * 16);
			index += 1;
			// output starts at 4096 bytes, which is 256 frames, and grows by 4096 each time it
			// fills.
			if (index * 16 % 4096 == 0)
			{
				Array.Resize(ref output, (index * 16) + 4096);
			}
		}
		}
		catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
		{
			buffer = null;
			minfo.error_string = "Wrong SQT file structure!";
			return false;
		}
		buffer = null;
		minfo.frameCount = index;
		minfo.frate = 50;
		uint freq = 3500000;
		minfo.chiptype = 22849;
		// Half of 3500000, so 1750000.
		minfo.freq = freq / 2U;
		minfo.filled = true; minfo.patterninfo = true;
		return true;
	}
}
