/*
 * Treats a file as raw, uncompressed 16-byte register frames at 50 frames per second, reading it
 * whole and writing frames back.
 */
using System;
using System.IO;
using System.Numerics;

class FileYRG
{
    public bool read(ref BinaryReader br, ref Byte[] output, ref MusicInfo minfo)
    {
        minfo.clear();
        try
        {
            int len = (int)br.BaseStream.Length;

            if (output != null)
            {
                output = null;
            }
            output = br.ReadBytes(len);
            // A trailing partial frame stays in output but is not counted, e.g. 1605 bytes give
            // 100 frames.
            minfo.frameCount = len / 16;
            minfo.loopFrame = 0;
            minfo.frate = 50;
            br.Close();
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
        try
        {
            byte[] frames = output;

            // With patterninfo set, bytes 14 and 15 of every frame are zeroed on a clone, leaving
            // the caller's buffer unchanged.
            if (minfo.patterninfo)
            {
                frames = (byte[])output.Clone();
                for (int i = 0; i < minfo.frameCount; i++)
                {
                    frames[i * 16 + 14] = 0;
                    frames[i * 16 + 15] = 0;
                }
            }
            bw.Write(frames, 0, minfo.frameCount * 16);
        }
        catch (System.IO.IOException)
        {
            return false;
        }
        return true;
    }
}
