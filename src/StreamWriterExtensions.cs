using System;
using System.Text;
using System.IO;

/// <summary>
/// Helper methods to write data to a System.IO.Stream
/// </summary>
public static class StreamWriterExtensions
{
    /// <summary>
    /// Write a byte to a stream
    /// </summary>
    /// <param name="stream">The stream to write to</param>
    /// <param name="value">The byte to write</param>
    public static void Write(this Stream stream, byte value)
    {
        stream.WriteByte(value);
    }

    /// <summary>
    /// Write a signed integer to a stream (Little endian)
    /// </summary>
    /// <param name="stream">The stream to write to</param>
    /// <param name="value">The integer to write</param>
    public static void Write(this Stream stream, short value)
    {
        byte[] bytes = BitConverter.GetBytes(value);
        // Writes 2 bytes in host byte order.
        stream.Write(bytes, 0, 2);
    }

    /// <summary>
    /// Write an unsigned integer to a stream (Little endian)
    /// </summary>
    /// <param name="stream">The stream to write to</param>
    /// <param name="value">The ushort to write</param>
    public static void Write(this Stream stream, ushort value)
    {
        byte[] bytes = BitConverter.GetBytes(value);
        stream.Write(bytes, 0, 2);
    }

    /// <summary>
    /// Write a signed integer to a stream (Little endian)
    /// </summary>
    /// <param name="stream">The stream to write to</param>
    /// <param name="value">The integer to write</param>
    public static void Write(this Stream stream, int value)
    {
        byte[] bytes = BitConverter.GetBytes(value);
        stream.Write(bytes, 0, 4);
    }

    /// <summary>
    /// Write an unsigned integer to a stream (Little endian)
    /// </summary>
    /// <param name="stream">The stream to write to</param>
    /// <param name="value">The uint to write</param>
    public static void Write(this Stream stream, uint value)
    {
        byte[] bytes = BitConverter.GetBytes(value);
        stream.Write(bytes, 0, 4);
    }

    /// <summary>
    /// Write bytes to a stream
    /// </summary>
    /// <param name="stream">The stream to write to</param>
    /// <param name="values">The bytes to write</param>
    public static void Write(this Stream stream, byte[] values)
    {
        stream.Write(values, 0, values.Length);
    }

    /// <summary>
    /// Write a string to a stream
    /// </summary>
    /// <param name="stream">The stream to write to</param>
    /// <param name="value">The string to write</param>
    public static void Write(this Stream stream, string value)
    {
        // Only the low byte of each char is written. For example, U+0141 is written as 0x41.
        for (int i = 0; i < value.Length; i++)
            stream.WriteByte((byte)value[i]);
    }

    /// <summary>
    /// Write a string to a stream
    /// </summary>
    /// <param name="stream">The stream to write to</param>
    /// <param name="value">The string to write</param>
    /// <param name="length">How long the written string should be</param>
    public static void Write(this Stream stream, string value, int length)
    {
        // Output is always exactly length bytes: longer strings are cut and shorter ones padded
        // with zeros. For example, "AB" with 4 gives 41 42 00 00.
        for (int i = 0; i < length; i++)
        {
            if (i < value.Length)
                stream.WriteByte((byte)value[i]);
            else
                stream.WriteByte((byte)0);
        }
    }

    /// <summary>
    /// Write a string to a stream
    /// </summary>
    /// <param name="stream">The stream to write to</param>
    /// <param name="value">The string to write</param>
    /// <param name="strLength">The number of characters to write</param>
    /// <param name="length">How long the written string should be, in bytes</param>
    public static void Write(this Stream stream, string value, int strLength, int length)
    {
        for (int i = 0; i < length; i++)
        {
            // Copies at most strLength chars and pads to length bytes.
            if (i < value.Length && i < strLength)
                stream.WriteByte((byte)value[i]);
            else
                stream.WriteByte((byte)0);
        }
    }


    /// <summary>
    /// Write a string to a stream
    /// </summary>
    /// <param name="stream">The stream to write to</param>
    /// <param name="value">The string to write</param>
    /// <param name="strLength">The number of bytes to write</param>
    /// <param name="length">How long the written string should be, in bytes</param>
    /// <param name="encoding">What encoding should be used</param>
    public static void Write(this Stream stream, string value, int strLength, int length, Encoding encoding)
    {
        byte[] data = encoding.GetBytes(value);
        int trim = 0;


        // Drops whole chars from the end until the encoded form fits in strLength bytes, so a
        // multi-byte char is never split. For example, UTF-8 "aé" with strLength 2 keeps only "a".
        while (data.Length > strLength)
        {
            trim++;

            data = encoding.GetBytes(value.Substring(0, value.Length - trim));
        }

        for (int i = 0; i < length; i++)
        {
            if (i < data.Length && i < strLength)
                stream.WriteByte(data[i]);
            else
                stream.WriteByte((byte)0);
        }
    }

    public static void Write(this Stream output, Stream input)
    {
        byte[] buffer = new byte[4096]; // Fairly arbitrary size
        int bytesRead;

        // Copies from the start of input, regardless of its current position.
        input.Position = 0;
        while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, bytesRead);
        }
    }

    public static void Write(this Stream output, MemoryStream input)
    {
        input.Position = 0;
        // WriteTo writes the whole contents regardless of Position. The rewind only leaves
        // Position at 0 afterwards.
        input.WriteTo(output);
    }

    public static void Write(this Stream output, Stream input, long offset, long length)
    {
        byte[] buffer = new byte[4096]; // Fairly arbitrary size
        int bytesRead;

        input.Position = offset;
        // Each read is capped at the bytes left up to offset + length, so the copy stops there or
        // at the end of input.
        while ((bytesRead = input.Read(buffer, 0, (int)((input.Position + buffer.Length) > (offset + length) ? (offset + length - input.Position) : buffer.Length))) > 0)
        {
            output.Write(buffer, 0, bytesRead);
        }
    }

    public static MemoryStream Copy(this Stream input)
    {
        // Capacity is preset. The returned stream's Position is at its end, so rewind it before
        // reading.
        MemoryStream output = new MemoryStream((int)input.Length);
        byte[] buffer = new byte[4096]; // Fairly arbitrary size
        int bytesRead;

        input.Position = 0;
        while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, bytesRead);
        }
        return output;
    }

    public static MemoryStream Copy(this Stream input, long offset, int length)
    {
        MemoryStream output = new MemoryStream(length);
        byte[] buffer = new byte[4096]; // Fairly arbitrary size
        int bytesRead;

        input.Position = offset;
        while ((bytesRead = input.Read(buffer, 0, (int)((input.Position + buffer.Length) > (offset + length) ? (offset + length - input.Position) : buffer.Length))) > 0)
        {
            output.Write(buffer, 0, bytesRead);
        }
        return output;
    }

    public static MemoryStream Copy(this Stream input, long offset, uint length)
    {
        MemoryStream output = new MemoryStream((int)length);
        byte[] buffer = new byte[4096]; // Fairly arbitrary size
        int bytesRead;

        input.Position = offset;
        while ((bytesRead = input.Read(buffer, 0, (int)((input.Position + buffer.Length) > (offset + length) ? (offset + length - input.Position) : buffer.Length))) > 0)
        {
            output.Write(buffer, 0, bytesRead);
        }
        return output;
    }

    // FUNCTIONS  -------------------------------
    public static uint SwapByteOrder(uint valueToSwap)
    {
        // Reverses byte order. For example, 0x11223344 becomes 0x44332211.
        return ((0x000000FF & valueToSwap) << 24) |
           ((0x0000FF00 & valueToSwap) << 8) |
           ((0x00FF0000 & valueToSwap) >> 8) |
           ((0xFF000000 & valueToSwap) >> 24);
    }
    public static ushort SwapByteOrder(ushort valueToSwap)
    {
        ushort a = valueToSwap;
        // For example, 0x1234 becomes 0x3412.
        return (ushort)(((a & 0x00FF) << 8) |
           ((a & 0xFF00) >> 8));
    }
    public static int SwapByteOrder(int x)
    {
        // Swaps each 16-bit half and exchanges the halves. The mask drops the sign extension of
        // the low result.
        return SwapByteOrder((short)x) << 16 | (SwapByteOrder((short)(x >> 16)) & 0xFFFF);
    }
    public static short SwapByteOrder(short x)
    {
        // The mask drops bits copied in by the arithmetic shift of a negative value, and the cast
        // keeps 16 bits.
        return (short)((x << 8) | ((x >> 8) & 0xff));
    }

    /// <summary>
    /// Reads bytes up to a NUL, which is consumed but not kept, or up to end of stream. The result
    /// may be empty.
    /// </summary>
    public static string ReadNullTerminationString(BinaryReader reader, Encoding encoding)
    {
        // while loop is a hack for weird fixed length strings i have found while loading some music...
        byte value;
        List<byte> bytes = new List<byte>();
        while (reader.BaseStream.Position < reader.BaseStream.Length && (value = reader.ReadByte()) > 0)
        {
            bytes.Add(value);
        }
        return encoding.GetString(bytes.ToArray());
    }

    public static string ReadNullTerminationString(MemoryStream reader, Encoding encoding)
    {
        // while loop is a hack for weird fixed length strings i have found while loading some music...
        byte value;
        List<byte> bytes = new List<byte>();
        // Position is checked before each read, so a -1 from ReadByte at the end is never seen.
        while (reader.Position < reader.Length && (value = (byte)reader.ReadByte()) > 0)
        {
            bytes.Add(value);
        }
        return encoding.GetString(bytes.ToArray());
    }
}
