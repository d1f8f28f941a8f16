/*
 * Simulates playback of a PSC module and turns it into 16-byte sound-chip register frames. read
 * checks the header and walks the position list to its end marker to learn which entry is the loop
 * target. For each frame, it counts down the line delay and the lines left in the current
 * position, and loads the next position's three channel addresses when that count reaches zero. It
 * then lets PSC_PatternInterpreter decode every channel whose skip counter reached zero.
 * PSC_GetRegisters turns each channel's sample and ornament state into tone, amplitude, noise and
 * envelope values. The helpers share the static buffer, regz, delay and Noise_Base that read
 * prepares.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

internal class FilePSC
{
	static byte[] buffer = null;
	/// <summary>
	/// Frames per line, loaded from the header; pattern command 0x6e can change it during the song.
	/// </summary>
	private static byte delay;
	
	private static byte ver; // Version
	private static byte pattern;
	private static byte position;
	
	private static ushort ornaments_ptr;
	private static ushort positions_ptr;
	private static ushort samples_ptr;

	private static int flength;

	private static int DelayCounter;
	private static int Lines_Counter;
	/// <summary>
	/// Set by pattern command 0x7b; each channel's Noise_Adj is added to it to form register 6.
	/// </summary>
	private static int Noise_Base;

	private static byte[] regz = null;

	// Tone Table
	static ushort[] ASM_Table = new ushort[] {
		3804, 3591, 3390, 3200, 3020, 2850, 2690, 2540, 2396, 2262, 2136, 2016,
		1902, 1796, 1695, 1600, 1510, 1425, 1345, 1270, 1198, 1131, 1068, 1008,
		951, 898, 847, 800, 755, 712, 673, 635, 599, 566, 534, 504,
		476, 449, 424, 400, 377, 356, 336, 317, 300, 283, 267, 252,
		238, 224, 212, 200, 189, 178, 168, 159, 150, 141, 133, 126,
		119, 112, 106, 100, 94, 89, 84, 80, 75, 71, 67, 63,
		60, 56, 53, 50, 47, 45, 42, 40, 38, 36, 34, 32,
		30, 28
	};


	/// <summary>
	/// Reads one channel's bytes until a skip byte above 0xbf ends the line and sets the wait, from
	/// 0xc0 for one line to 0xff for 64; a note does not end the line. A call reads at most 99
	/// bytes, so a line with no skip byte still stops.
	/// </summary>
	private void PSC_PatternInterpreter(ref PSC_Channel_Parameters chan)
	{
		int tmpc=0;
		while ((++tmpc)<100)
		{
			byte val=buffer[chan.Address_In_Pattern++];
			// A note restarts sample, ornament, slide and volume counter, clears the accumulated
			// tone and noise offsets and restores the last set volume.
			if (val<=0x56)
       		{
        	        	// Note decode
		                chan.Note=val;
				chan.Break_Ornament_Loop=false;
				chan.Ornament_Enabled=true;
				chan.Enabled=true;
				chan.Break_Sample_Loop=false;
				chan.Ton_Slide_Enabled=false;
				chan.Current_Ton_Sliding=0;
				chan.Volume_Counter=0;
				chan.Position_In_Sample=0;
				chan.Position_In_Ornament=0;
				chan.Tone_Adj=0;
				chan.Noise_Adj=0;
				chan.Volume=chan.Init_Vol;
			} else if (val==0x57)
			{
				// Set maximum volume
				chan.Envelope_Enabled=true;
				chan.Init_Vol=0xf;
				chan.Volume=chan.Init_Vol;
			} else if (val<=0x66)
			{
				// Volume decode
				chan.Volume=(byte)(val-0x57);
				chan.Init_Vol=chan.Volume;
				chan.Envelope_Enabled=false;
			} else if (val>=0x67 && val<=0x68)
			{
				// No ornament & loop
				chan.Address_In_Pattern+=2;
			} else if (val>=0x69 && val<=0x79)
			{
       				// Every command in this range takes one parameter byte; codes without a case
       				// just consume it.
       				byte param=buffer[chan.Address_In_Pattern++];
				switch (val)
				{
						
					case 0x6b: // Ton Slide Up
						chan.Addition_To_Ton=param;
						chan.Gliss=false;
						chan.Ton_Slide_Enabled=true;
						break;
					case 0x6c: // Ton Slide Down
						chan.Addition_To_Ton=-param;
						chan.Gliss=false;
						chan.Ton_Slide_Enabled=true;
						break;
					case 0x6d: // Gliss
						chan.Addition_To_Ton=param;
						// The gap between the current period and the target note's sets the
						// direction: a gap of zero or more makes the step negative, so the gap
						// shrinks.
						chan.Current_Ton_Sliding=chan.Ton-ASM_Table[chan.Note];
						chan.Gliss=true;
						if (chan.Current_Ton_Sliding>=0) chan.Addition_To_Ton=-chan.Addition_To_Ton;
						chan.Ton_Slide_Enabled=true;
						break;
					case 0x6e: // delay
						// Applies to the current line too, because read reloads DelayCounter only
						// after the interpreters run.
						delay=param;
						break;
					case 0x6f: // Ornament off
						chan.Ornament_Enabled=false;
						break;
					case 0x70: // Volume counter
						chan.Volume_Counter=(sbyte)param;
						chan.Volume_Counter_Init=chan.Volume_Counter;
						break;
					case 0x71: 
						chan.Break_Ornament_Loop=true;
						break;
				}
		    	} else if (val==0x7a)
			{
				// The envelope shape and a 16-bit period, low byte first, go straight to registers
				// 13, 11 and 12.
				regz[13]=(byte)(buffer[chan.Address_In_Pattern]&0x0f);
				regz[11]=buffer[chan.Address_In_Pattern+1];
				regz[12]=buffer[chan.Address_In_Pattern+2];
				chan.Address_In_Pattern+=3;
			} else if (val==0x7b)
			{
				Noise_Base=(buffer[chan.Address_In_Pattern]&0x1f);
				chan.Address_In_Pattern++;
			} else if (val==0x7c)
			{
				chan.Break_Ornament_Loop=false;
				chan.Ornament_Enabled=false;
				chan.Enabled=false;
				chan.Break_Sample_Loop=false;
				chan.Ton_Slide_Enabled=false;
			} else if (val==0x7d)
			{
				chan.Break_Sample_Loop=true;
			} else if (val>0x7f)
			{
				if (val<0xa0)
				{
		       			// Sample decode
					val-=0x80;
					chan.SamplePointer=BitConverter.ToUInt16(buffer,samples_ptr+(val*2));
					// From version 4 on, table pointers are relative to the table start; older
					// files hold buffer offsets directly.
					if (ver>3) chan.SamplePointer+=samples_ptr;
				}
				else if (val>0xbf)
				{
				        // Skip decode
					chan.Note_Skip_Counter=val-0xbf;
					return;
				} else
				{
					// Ornament decode
					val-=0xa0;
					chan.OrnamentPointer=BitConverter.ToUInt16(buffer,ornaments_ptr+(val*2));
					// The bound is checked on the raw pointer, before the version 4 adjustment.
					if (chan.OrnamentPointer>flength)
							chan.Ornament_Enabled=false;
					if (ver>3) chan.OrnamentPointer+=ornaments_ptr;
				}
		}
		}
	}

	/// <summary>
	/// Advances one channel's ornament and sample by one step and sets its tone, amplitude, noise
	/// and envelope values. Mixer bits use the same OR-then-shift scheme as FileGTR, so tone-off
	/// ends in bits 0–2 and noise-off in bits 3–5 for A, B, C. A disabled channel only gets
	/// amplitude 0 and adds no mixer bits.
	/// </summary>
	private void PSC_GetRegisters(ref PSC_Channel_Parameters chan, ref byte TempMixer)
	{
		if (chan.Enabled)
			{
                	        if (chan.Ornament_Enabled)
				{
					// Ornament steps are 2 bytes: a flag byte whose low five bits add to
					// Noise_Adj, then a signed note offset.
					byte ornamentFlags=buffer[chan.OrnamentPointer+chan.Position_In_Ornament*2];
					chan.Noise_Adj+=(byte)(ornamentFlags&0x1f);
					// The offset changes Note itself, so offsets build up across steps; results
					// wrap into the 86-entry ASM_Table: 85 + 3 = 88 becomes 2.
					chan.Note+=(sbyte)buffer[chan.OrnamentPointer+chan.Position_In_Ornament*2+1];
					if (chan.Note<0) chan.Note+=0x56;
					if (chan.Note>0x55) chan.Note-=0x56;
					if (chan.Note>0x55) chan.Note=0x55;
					// Flag bit 7 clear marks the loop point, bit 6 clear returns to it unless a
					// break was requested, and bit 5 clear ends the ornament.
					if ((ornamentFlags&0x80)==0) chan.Loop_Ornament_Position=chan.Position_In_Ornament;
					chan.Position_In_Ornament++;
					if ((ornamentFlags&0x40)==0) if (!(chan.Break_Ornament_Loop)) chan.Position_In_Ornament=chan.Loop_Ornament_Position; else 
					{
						chan.Break_Ornament_Loop=false;
						if ((ornamentFlags&0x20)==0) chan.Ornament_Enabled=false;
					} else if ((ornamentFlags&0x20)==0) chan.Ornament_Enabled=false;
				}
        	                // Sample steps are 6 bytes: a signed 16-bit tone delta added into
        	                // Tone_Adj, a signed envelope or noise delta, an amplitude nibble, and
        	                // flags.
        	                chan.Tone_Adj+=BitConverter.ToInt16(buffer,chan.SamplePointer+chan.Position_In_Sample*6);
        	                chan.Ton=(ushort)(ASM_Table[chan.Note]+chan.Tone_Adj);
        	                if (chan.Ton_Slide_Enabled)
				{
					// A gliss with gap 20 and step -5 runs 15, 10, 5, 0, -5, and then stops; that
					// last value still applies for this frame.
					chan.Current_Ton_Sliding+=chan.Addition_To_Ton;
					if (chan.Gliss)
            		        	        if (((chan.Current_Ton_Sliding<0)&&(chan.Addition_To_Ton<=0))||
								((chan.Current_Ton_Sliding>=0)&&(chan.Addition_To_Ton>=0))
								) chan.Ton_Slide_Enabled=false;
					chan.Ton=(ushort)(chan.Ton+chan.Current_Ton_Sliding);
				}

                	        byte sampleFlags=buffer[chan.SamplePointer+chan.Position_In_Sample*6+4];
                	        // Flag bit 0 (tone off) and bit 3 (noise off) become mixer bits 0x08
                	        // and 0x40.
                	        TempMixer|=(byte)((sampleFlags&0x09)<<3);
                	        if ((sampleFlags&0x02)!=0) chan.Volume++;
                	        if ((sampleFlags&0x04)!=0) chan.Volume--;
                	        // The counter steps toward zero each frame; on reaching it, it reloads
                	        // and Volume moves by one: down for a positive start, up for a
                	        // negative one. A start of 3 lowers Volume every third frame.
                	        if (chan.Volume_Counter!=0)
				{
					int k=0;
        	        	        if (chan.Volume_Counter<0) {chan.Volume_Counter++; k=1;} else if (chan.Volume_Counter>0) {chan.Volume_Counter--; k=-1;}
        	        	        if (chan.Volume_Counter==0)
					{
						chan.Volume_Counter=chan.Volume_Counter_Init;
						chan.Volume=(byte)(chan.Volume+k);
					}
				}
                	        // The signed test catches a decrement below zero, which wraps the byte
                	        // to 255.
                	        if ((sbyte)chan.Volume<0) chan.Volume=0; else if (chan.Volume>0xf) chan.Volume=0xf;
                	        // Scales the sample nibble by (Volume + 1) / 16: volume 7 with nibble
                	        // 10 gives 80 >> 4 = 5, and 15 with 15 gives 15.
                	        chan.Amplitude=(byte)((((chan.Volume+1)*(buffer[chan.SamplePointer+chan.Position_In_Sample*6+3]&0xf))>>4));
				// With an envelope active, flag bit 4 clear switches the channel to envelope mode.
				if (chan.Envelope_Enabled) if ((sampleFlags&0x10)==0) chan.Amplitude|=0x10;
                
                	        // In envelope mode with noise off, the delta byte shifts the envelope
                	        // period, clamped to 16 bits; otherwise it adds to Noise_Adj, which
                	        // writes register 6 only while noise is on.
                	        if (((chan.Amplitude&0x10)!=0)&&((sampleFlags&0x08)!=0))
				{
        	        	        int adval=(regz[11] | regz[12]<<8) + (sbyte)buffer[chan.SamplePointer+chan.Position_In_Sample*6+2];
          	                	if (adval<0) adval=0; else if (adval>0xffff) adval=0xffff;
          	                	regz[11]=(byte)adval;
          	                	regz[12]=(byte)(adval>>8);
                	        } else {
                	        	chan.Noise_Adj+=buffer[chan.SamplePointer+chan.Position_In_Sample*6+2];
                	        	if ((sampleFlags&0x08)==0) regz[6]=(byte)((Noise_Base+chan.Noise_Adj)&0x1f);
                	        }
                
                	        // Same loop rule as ornaments on bits 7, 6 and 5, but reaching the end
                	        // silences the channel.
                	        if ((sampleFlags&0x80)==0) chan.Loop_Sample_Position=chan.Position_In_Sample;
                	        chan.Position_In_Sample++;
                	        if ((sampleFlags&0x40)==0) if (!(chan.Break_Sample_Loop)) chan.Position_In_Sample=chan.Loop_Sample_Position; else {chan.Break_Sample_Loop=false; if ((sampleFlags&0x20)==0) chan.Enabled=false; } else if ((sampleFlags&0x20)==0) chan.Enabled=false;
				
                	        

				} else {
					// Register 13 keeps 255 unless an envelope command writes it during the frame.
					chan.Amplitude=0;
				}
			TempMixer>>=1;
	}

	/// <summary>
	/// Returns false with error_string set on an I/O error or a failed header check; otherwise
	/// output holds frameCount frames of 16 bytes each.
	/// </summary>
	public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
	{
		// Channel Parameters
		PSC_Channel_Parameters A = new PSC_Channel_Parameters();
		PSC_Channel_Parameters B = new PSC_Channel_Parameters();
		PSC_Channel_Parameters C = new PSC_Channel_Parameters();

		regz=new byte[16];

		minfo.clear();

		// loading bin file into buffer
		try { 
			flength=(int)br.BaseStream.Length;
			buffer=new byte[flength];
			br.Read(buffer,0,flength);
			br.Close();
		} catch (IOException) {
			minfo.error_string="I/O Error!";
			return false;
		}

		System.Text.Encoding enc=System.Text.Encoding.Default;
		// loading file data

		output = new byte[4096];
		DelayCounter=1;
		Lines_Counter=1;
		Noise_Base=0;
	
		int index=0;
	    

		// Checks minimum length of file
		if ((flength<100)||(enc.GetString(buffer,0,3)!="PSC")||(buffer[67]!=32)||(buffer[68]!=32))
{			minfo.error_string="Wrong PSC file structure!";
			return false;
		}

			// Files must be at least 100 bytes, start with the id and hold spaces at 67 and 68;
			// the version is a text digit, so '7' minus 48 gives 7.
			ver=(byte)(buffer[8]-48);
			// Header words at 71 and 74 give the position list and ornament table; the sample
			// table starts at 76.
			positions_ptr=BitConverter.ToUInt16(buffer,71);
			delay=buffer[73];
			ornaments_ptr=BitConverter.ToUInt16(buffer,74);
			samples_ptr=76;

				
			// Position entries are 8 bytes: a number used for loop detection, a line count, and
			// three 2-byte channel addresses. A line count of 255 ends the list, and that entry's
			// first byte names the loop target.
			int PA=positions_ptr;
			byte Loop=0;
			// search for positions area
			while(true)
			{
				if (!((PA+1)<flength)) {
					minfo.error_string="Wrong PSC file structure!";
					return false;
				}
				if (buffer[PA+1]==255) break;
				PA+=8;
			}

			Loop=buffer[PA];
			
			minfo.loopFrame=0;
		
                	// Getting title string
			minfo.Title=enc.GetString(buffer,0x19,20);
			minfo.Artist=enc.GetString(buffer,0x31,18);
			minfo.Comments=enc.GetString(buffer,0,21);
			// Title, artist and comments each go through the same four passes: strip this
			// character range, trim trailing and leading spaces, and collapse runs of spaces.
			Regex objAlphaPattern = new Regex("[\\0-\\30]+");
			minfo.Title=objAlphaPattern.Replace(minfo.Title, "");
			minfo.Artist=objAlphaPattern.Replace(minfo.Artist, "");
			minfo.Comments=objAlphaPattern.Replace(minfo.Comments, "");
			objAlphaPattern = new Regex(" *$");
			minfo.Title=objAlphaPattern.Replace(minfo.Title, "");
			minfo.Artist=objAlphaPattern.Replace(minfo.Artist, "");
			minfo.Comments=objAlphaPattern.Replace(minfo.Comments, "");
			objAlphaPattern = new Regex("^ *");
			minfo.Title=objAlphaPattern.Replace(minfo.Title, "");
			minfo.Artist=objAlphaPattern.Replace(minfo.Artist, "");
			minfo.Comments=objAlphaPattern.Replace(minfo.Comments, "");
			objAlphaPattern = new Regex(" {2,}");
			minfo.Title=objAlphaPattern.Replace(minfo.Title, " ");
			minfo.Artist=objAlphaPattern.Replace(minfo.Artist, " ");
			minfo.Comments=objAlphaPattern.Replace(minfo.Comments, " ");

			Lines_Counter=1;
			Noise_Base=0;

			// Initializing all parameters		
			A.num=0;
			B.num=1;
			C.num=2;
			// All three channels start on sample 0 and ornament 0.
			A.SamplePointer=BitConverter.ToUInt16(buffer,76);
			if (ver>3) A.SamplePointer+=samples_ptr;
			B.SamplePointer=A.SamplePointer;
			C.SamplePointer=A.SamplePointer;
			A.OrnamentPointer=BitConverter.ToUInt16(buffer,ornaments_ptr);
			if (ver>3) A.OrnamentPointer+=ornaments_ptr;
			B.OrnamentPointer=A.OrnamentPointer;
			C.OrnamentPointer=A.OrnamentPointer;
			A.Note_Skip_Counter=1;
			B.Note_Skip_Counter=1;
			C.Note_Skip_Counter=1;

			while(true)
			{
				// clearing noise val
				regz[13]=255;

				// DelayCounter and Lines_Counter start at 1, so the first frame loads the first
				// position at once.
				if ((--DelayCounter)==0)
				{
					position++;

					// Pattern ticks counter
					if ((--Lines_Counter)==0) {
						
						// The entry's second byte is its line count; 0xff ends the song.
						Lines_Counter=buffer[positions_ptr+1];
						if (Lines_Counter==0xff) break;
	
						// Playback loops back to the first frame of this position.
						if (Loop==buffer[positions_ptr]) minfo.loopFrame=index;

						A.Address_In_Pattern=BitConverter.ToUInt16(buffer,positions_ptr+2);
						B.Address_In_Pattern=BitConverter.ToUInt16(buffer,positions_ptr+4);
						C.Address_In_Pattern=BitConverter.ToUInt16(buffer,positions_ptr+6);
						// The byte just before channel A's pattern data is taken as the pattern
						// number.
						pattern=buffer[A.Address_In_Pattern-1];
						position=0;

						positions_ptr+=8;

						// Set to 1, so the decrements below reach zero and all channels decode the
						// new position's first line.
						A.Note_Skip_Counter=1;
						B.Note_Skip_Counter=1;
						C.Note_Skip_Counter=1;

					}

					// PatternInterpreter - parsing bin data
					if ((--A.Note_Skip_Counter)==0) PSC_PatternInterpreter(ref A);
					if ((--B.Note_Skip_Counter)==0) PSC_PatternInterpreter(ref B);
					if ((--C.Note_Skip_Counter)==0) PSC_PatternInterpreter(ref C);
					// Reloaded after decoding, so a delay command in this line already applies.
					DelayCounter=delay;
				}

                		byte TempMixer=0;

				// Getting song registers
				PSC_GetRegisters(ref A,ref TempMixer);
				PSC_GetRegisters(ref B,ref TempMixer);
				PSC_GetRegisters(ref C,ref TempMixer);

				// Tone periods are 12 bits: the low byte, then the high nibble.
				regz[0]=(byte)(A.Ton);
				regz[1]=(byte)((A.Ton>>8)&0x0f);		

				regz[2]=(byte)(B.Ton);
				regz[3]=(byte)((B.Ton>>8)&0x0f);

				regz[4]=(byte)(C.Ton);
				regz[5]=(byte)((C.Ton>>8)&0x0f);

				regz[7]=TempMixer;

				regz[8]=A.Amplitude;
				regz[9]=B.Amplitude;
				regz[10]=C.Amplitude;

				regz[14]=pattern;
				regz[15]=position;

				// copying buffer into output array
				regz.CopyTo(output, index*16);
				// Output grows by 4096 bytes whenever the used size reaches a multiple of 4096, so
				// the next copy fits.
				index++;			

				// dynamically resizing output array
				if (((index * 16) % 4096) == 0) Array.Resize(ref output, (index * 16) + 4096);
			}
			buffer=null; // free from memory

			// filling file information
			minfo.frameCount=index;
			minfo.frate=50;
			// Halved below to give a 1.75 MHz chip clock.
			uint freq=3500000; // 3.5 MHz clock on ZX-Spectrum
			minfo.chiptype=0x5941;
						 //bits: 76543210
						 //YA = YM+ABC
						 // Y = 3.5 MHz clock
						 //  A = ABC stereo
			minfo.freq=freq/2;
			minfo.filled=true;
			minfo.patterninfo=true;
			return true;

		
	}
}
