/*
 * Simulates playback of a GTR module and turns it into a stream of 16-byte sound-chip register
 * frames, one per 50 Hz tick. read loads the whole file into the static buffer, checks the header
 * and then runs one loop pass per frame. When the line delay runs out, it moves the line position
 * and passes each channel to GTR_PatternInterpreter. On every frame, GTR_GetRegisters supplies
 * each channel's tone, amplitude and mixer bits. Both helpers depend on the static buffer, address
 * and regz that read sets up, so they only work during a read call.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

internal class FileGTR
{
	static byte[] buffer = null;
	private static int ind;
	private static ushort patterns_ptr;
	private static ushort ornaments_ptr;
	private static ushort samples_ptr;
	private static byte DelayCounter;
	private static int flength;
	private static int CurrentPosition;
	private static string gtrid_str;
	private static byte Version;
	private static byte position;
	private static byte pattern;
	/// <summary>
	/// Pointers stored in the file are absolute memory addresses, so this load address is
	/// subtracted from each one to get a buffer offset.
	/// </summary>
	private static ushort address;
	/// <summary>
	/// Frame being built: indices 0–13 follow the chip register order, and 14–15 carry the pattern
	/// number and line position.
	/// </summary>
	private static byte[] regz = null;

	// ST Tone Table
	static ushort[] ST_Table = new ushort[] {
		3832, 3600, 3424, 3200, 3032, 2856, 2696, 2544, 2400, 2272, 2136, 2016,
		1916, 1800, 1712, 1600, 1516, 1428, 1348, 1272, 1200, 1136, 1068, 1008,
		958, 900, 856, 800, 758, 714, 674, 636, 600, 568, 534, 504,
		479, 450, 428, 400, 379, 357, 337, 318, 300, 284, 267, 252,
		239, 225, 214, 200, 189, 178, 168, 159, 150, 142, 133, 126,
		119, 112, 107, 100, 94, 89, 84, 79, 75, 71, 66, 63,
		59, 56, 53, 50, 47, 44, 42, 39, 37, 35, 33, 31,
		29, 28, 26, 25, 23, 22, 21, 19, 18, 17, 16, 15
	};

	/// <summary>
	/// Decodes one channel's bytes until a note, a pause, or (when Version exceeds 16) a note-off
	/// ends the line, or until the channel's line position reaches 64. Sample, ornament, skip,
	/// envelope and volume commands only change state, and reading goes on; bytes 0xf0 and above
	/// match no branch.
	/// </summary>
	private void GTR_PatternInterpreter(ref GTR_Channel_Parameters chan)
	{
		// With no skip command, the counter stays 0, and read's decrement to below zero decodes
		// this channel again on the next line.
		chan.Note_Skip_Counter=0;
		while (chan.position<64)
    {
		byte val=buffer[chan.Address_In_Pattern++];
			if (val<0x60) 
			{
		                // Note decode
		                chan.Note=val;
				chan.Position_In_Sample=0;
				chan.Position_In_Ornament=0;
				chan.Enabled=true;
				chan.position++;
				return;
			} else if ((val>=0x60)&&(val<0x70))
			{
				// Sample decode
				val&=0xf;
				// The sample table holds 16 two-byte pointers; each sample begins with its loop
				// position and length, and SamplePointer is left on its first 4-byte step.
				chan.SamplePointer=(ushort)(BitConverter.ToUInt16(buffer,samples_ptr+val*2)-address);
				chan.Loop_Sample_Position=buffer[chan.SamplePointer++];
				chan.Sample_Length=buffer[chan.SamplePointer++];
			} else if ((val>=0x70)&&(val<0x80))
			{
				// Ornament decode
				val&=0xf;
				chan.OrnamentPointer=(ushort)(BitConverter.ToUInt16(buffer,ornaments_ptr+val*2)-address);
				chan.Loop_Ornament_Position=buffer[chan.OrnamentPointer++];
				chan.Ornament_Length=buffer[chan.OrnamentPointer++];
				chan.Position_In_Ornament=0;
				chan.Envelope_Enabled=false;
			} else if ((val>=0x80)&&(val<0xc0))
			{
				// Skip decode
				chan.Note_Skip_Counter=(byte)(val-0x80);
				// A skip of n leaves the channel idle for the next n lines and counts them into
				// its position; decoding continues within this line.
				chan.position+=chan.Note_Skip_Counter;
			} else if ((val>=0xc0)&&(val<0xd0))
			{
				// Volume decode
				val&=0xf;
				// The low nibble goes to register 13 and the next byte to register 11; an active
				// envelope also freezes the ornament in GTR_GetRegisters.
				regz[13]=val;
				regz[11]=buffer[chan.Address_In_Pattern++];
				chan.Envelope_Enabled=true;
			} else if ((val>=0xd0)&&(val<0xe0))
			{
				// Pause decode
				chan.position++;
				return;
			} else if (val==0xe0)
			{
				// Note off decode
				chan.Enabled=false;
				// For Version 16 and below, a note-off does not end the line, so the next command
				// is read as part of it.
				if (Version>16) { chan.position++; return; }
			} else if ((val>0xe0)&&(val<0xf0))
			{
				// Maps the low nibble n to 15 - n: 0xe1 gives 14 and 0xef gives 0; Volume is later
				// subtracted from the sample amplitude, so larger values are quieter.
				val^=0xff;
				val&=0xf;
				chan.Volume=val;
			}
		}
	}

	/// <summary>
	/// Computes one frame of tone and amplitude for a channel and adds its mixer bits, 0x40 for
	/// noise off and 0x08 for tone off, before shifting right. Called for A, B, C in that order,
	/// A's bits end at 0x08 and 0x01, B's at 0x10 and 0x02, and C's at 0x20 and 0x04.
	/// </summary>
	private void GTR_GetRegisters(ref GTR_Channel_Parameters chan, ref byte tempmixer)
	{
		if (chan.Enabled)
			{
				int t=chan.Note;
				if (chan.Position_In_Ornament>=chan.Ornament_Length)
						chan.Position_In_Ornament=chan.Loop_Ornament_Position;
				// The ornament, a signed semitone offset per step, advances only while no envelope
				// is active.
				if (chan.Envelope_Enabled==false) 
				        t+=(sbyte)(buffer[chan.OrnamentPointer+chan.Position_In_Ornament++]);
				// Clamp to the 96 entries of ST_Table.
				if (t<0) t=0; else if (t>95) t=95;

				if (chan.Position_In_Sample>=chan.Sample_Length)
						chan.Position_In_Sample=chan.Loop_Sample_Position;
        	                // Each sample step is 4 bytes: amplitude, a flag byte, then a signed
        	                // 16-bit offset added to the table period.
        	                int iSamplePointer=chan.SamplePointer+chan.Position_In_Sample;
         
				// Sample amplitude 10 with Volume 12 wraps to 254, which the signed test below
				// clamps to 0.
				chan.Amplitude=(byte)(buffer[iSamplePointer++]-chan.Volume);
        	                byte en_settings=buffer[iSamplePointer++];
        	                chan.Ton=(ushort)(ST_Table[t]+BitConverter.ToInt16(buffer,iSamplePointer));
				chan.Position_In_Sample+=4;
				
				// The low five flag bits are ORed into register 6, so the three channels' values
				// combine.
				regz[6]|=(byte)(en_settings&0x1f);
				if ((sbyte)chan.Amplitude<0) chan.Amplitude=0; else chan.Amplitude&=0xf;
				// Amplitude bit 4 selects envelope mode and needs both flag bit 7 and an earlier
				// envelope command.
				if (((en_settings&0x80)!=0)&&(chan.Envelope_Enabled))
						chan.Amplitude|=0x10;

				if ((en_settings&64)!=0) tempmixer|=0x40;
				if ((en_settings&32)!=0) tempmixer|=0x08;
				

			} else {
				// A silent channel sets both its tone-off and noise-off bits.
				chan.Amplitude=0;
				tempmixer|=0x48;
			}

		tempmixer>>=1;
	}

	/// <summary>
	/// Returns false with error_string set on an I/O error or a bad header; otherwise output holds
	/// frameCount frames of 16 bytes each.
	/// </summary>
	public bool read(ref BinaryReader br, ref byte[] output, ref MusicInfo minfo)
	{
		// Channel Parameters
		GTR_Channel_Parameters A = new GTR_Channel_Parameters();
		GTR_Channel_Parameters B = new GTR_Channel_Parameters();
		GTR_Channel_Parameters C = new GTR_Channel_Parameters();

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
		ushort point=0;

		// Checks minimum length of file
		if (flength < 295) {
			minfo.error_string="Wrong GTR file structure!";
			return false;
		}

		// Header: delay, three-byte id, version, load address, then the title; point stays at 7,
		// so the tables below land at offsets 39, 69, 101 and 293.
		byte delay=buffer[point++];
		gtrid_str=enc.GetString(buffer,point,3);
		point+=3;
		Version=buffer[point++];
		address=BitConverter.ToUInt16(buffer,point);
		point+=2;
		minfo.Title=enc.GetString(buffer, point, 32);
		// Strips the character range in this pattern, then trailing and leading spaces, then
		// collapses runs of spaces.
		Regex objAlphaPattern = new Regex("[\\0-\\30]+");
		minfo.Title=objAlphaPattern.Replace(minfo.Title, "");
		objAlphaPattern = new Regex(" *$");
		minfo.Title=objAlphaPattern.Replace(minfo.Title, "");
		objAlphaPattern = new Regex("^ *");
		minfo.Title=objAlphaPattern.Replace(minfo.Title, "");
		objAlphaPattern = new Regex(" {2,}");
		minfo.Title=objAlphaPattern.Replace(minfo.Title, " ");

		samples_ptr=(ushort)(point+32); // samples
		ornaments_ptr=(ushort)(samples_ptr+30); // ornaments
		patterns_ptr=(ushort)(ornaments_ptr+32); // patterns
		point=(ushort)(patterns_ptr+192); // position list

		// The position list starts at 295, so the size check below requires PLEnd bytes after it.
		int PLEnd=buffer[point++]; // position list length
		int loopPos=buffer[point++];
		ushort PLstart=point; // pos. list start

		// Checks minimum length of file
		if ((flength < (295+PLEnd))||(gtrid_str!="GTR")||(patterns_ptr >= flength)||(patterns_ptr >= flength)||(samples_ptr >= flength)) {
			minfo.error_string="Wrong GTR file structure!";
			return false;
		}

		// file has successfully loaded !

		minfo.loopFrame=0;
		// Starting values 1 and -1 make the first frame decode a line and load list entry 0 at
		// once.
		DelayCounter=1;
		CurrentPosition=-1;
		int index=0;
		output=new byte[4096];

		// Initializing all parameters		
		A.SamplePointer=(ushort)(BitConverter.ToUInt16(buffer,samples_ptr+2)-address);
		A.Loop_Sample_Position=buffer[A.SamplePointer++];
		A.Sample_Length=buffer[A.SamplePointer++];
		A.OrnamentPointer=(ushort)(BitConverter.ToUInt16(buffer,ornaments_ptr)-address);
		A.Loop_Ornament_Position=buffer[A.OrnamentPointer++];
		A.Ornament_Length=buffer[A.OrnamentPointer++];	
		// B and C start with the same sample 1 and ornament 0 as A.
		B.SamplePointer=A.SamplePointer;
		B.Loop_Sample_Position=A.Loop_Sample_Position;
		B.Sample_Length=A.Sample_Length;
		B.OrnamentPointer=A.OrnamentPointer;
		B.Loop_Ornament_Position=A.Loop_Ornament_Position;
		B.Ornament_Length=A.Ornament_Length;
		C.SamplePointer=A.SamplePointer;
		C.Loop_Sample_Position=A.Loop_Sample_Position;
		C.Sample_Length=A.Sample_Length;
		C.OrnamentPointer=A.OrnamentPointer;
		C.Loop_Ornament_Position=A.Loop_Ornament_Position;
		C.Ornament_Length=A.Ornament_Length;

		while (true) {
			// clearing noise val
			regz[13]=0xff;
			
			// Handling pattern delay
			if ((--DelayCounter)==0) {
				DelayCounter=delay;
				position++;
			

				// Pattern changes follow only channel A: a new entry loads when A is due and its
				// line position has passed 63 or its next byte is 0xff.
				if ((--A.Note_Skip_Counter)<0) {
					// Patterns decode (by A)

					if ((CurrentPosition==-1)||(position>63)||(buffer[A.Address_In_Pattern]==0xff)) {
						if (++CurrentPosition>=PLEnd) break;
						// Frames before this index become the intro, and playback loops back here.
						if (CurrentPosition==loopPos) minfo.loopFrame=index;
						ind=patterns_ptr+buffer[PLstart+CurrentPosition];
						// List bytes are offsets into a table of three 2-byte channel addresses
						// per pattern, so dividing by 6 gives the pattern number: 12 gives pattern
						// 2.
						pattern=(byte)(buffer[PLstart+CurrentPosition]/6);
						position=0;
						A.position=0;
						B.position=0;
						C.position=0;

						A.Address_In_Pattern=(ushort)((buffer[ind++]|(buffer[ind++]<<8))-address);
						B.Address_In_Pattern=(ushort)((buffer[ind++]|(buffer[ind++]<<8))-address);
						C.Address_In_Pattern=(ushort)((buffer[ind++]|(buffer[ind++]<<8))-address);

					}

					GTR_PatternInterpreter(ref A);
				}
				if ((--B.Note_Skip_Counter)<0) GTR_PatternInterpreter(ref B);
				if ((--C.Note_Skip_Counter)<0) GTR_PatternInterpreter(ref C);
				
			}

			// Mixer bits and register 6 are rebuilt by the three calls below, so both start at
			// zero each frame.
			byte TempMixer=0;
			regz[6]=0;

			GTR_GetRegisters(ref A,ref TempMixer);
			GTR_GetRegisters(ref B,ref TempMixer);
			GTR_GetRegisters(ref C,ref TempMixer);
	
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
			
			regz.CopyTo(output,index*16);
			// Output grows by 4096 bytes whenever the used size reaches a multiple of 4096, so the
			// next copy fits: at index 256 it becomes 8192.
			index++;			
			
			// dynamically resizing output array
			if (((index*16)%4096)==0) System.Array.Resize(ref output,(index*16)+4096);
			
		}
		// Below, a loop point past four fifths of the song is dropped: 850 of 1000 frames exceeds
		// 800.
		buffer=null; // free from memory
		
		// If data in song loop is too small - no looping required
		if (minfo.loopFrame>(((index*4)/5))) minfo.loopFrame=0;
			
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
