using System;
using System.Text;
using System.IO;

/// <summary>
/// Helper methods to read data from a System.IO.Stream
/// </summary>
public static class StreamReaderExtensions
{
    /// <summary>
    /// Read a byte from the stream at a given offset
    /// </summary>
    /// <param name="stream">The stream to read from</param>
    /// <param name="offset">The offset to read the byte from</param>
    /// <returns>The value read</returns>
    public static byte ReadByte(this Stream stream, long offset)
    {
        // Every reader here seeks to offset first. Passing stream.Position therefore reads
        // sequentially and leaves Position just after the data.
        stream.Position = offset;

        // At end of stream ReadByte returns -1, which this cast turns into 255.
        return (byte)stream.ReadByte();
    }

    /// <summary>
    /// Read a set of bytes from the stream at a given offset
    /// </summary>
    /// <param name="stream">The stream to read from</param>
    /// <param name="offset">The offset to read the bytes from</param>
    /// <param name="length">The number of bytes to read</param>
    /// <returns>The values read</returns>
    public static byte[] ReadBytes(this Stream stream, long offset, int length)
    {
        byte[] bytes = new byte[length];

        stream.Position = offset;
        // Read may return fewer bytes. The rest of the array then stays zero, and the array length
        // is always length.
        stream.Read(bytes, 0, length);

        return bytes;
    }

    /// <summary>
    /// Read a set of bytes from the stream at a given offset
    /// </summary>
    /// <param name="stream">The stream to read from</param>
    /// <param name="offset">The offset to read the bytes from</param>
    /// <param name="length">The number of bytes to read</param>
    /// <returns>The values read</returns>
    public static byte[] ReadBytes(this Stream stream, long offset, uint length)
    {
        return stream.ReadBytes(offset, (int)length);
    }

    /// <summary>
    /// Read a 16-bit signed integer from the stream at a given offset
    /// (Little endian)
    /// </summary>
    /// <param name="stream">The stream to read from</param>
    /// <param name="offset">The offset to read the integer from</param>
    /// <returns>The value read</returns>
    public static short ReadShort(this Stream stream, long offset)
    {
        byte[] bytes = new byte[sizeof(short)];

        stream.Position = offset;
        stream.Read(bytes, 0, sizeof(Int16));

        // BitConverter uses host byte order, so the result is little-endian as documented only on
        // little-endian hosts.
        return BitConverter.ToInt16(bytes, 0);
    }

    /// <summary>
    /// Read a 16-bit unsigned integer from the stream at a given offset
    /// (Little endian)
    /// </summary>
    /// <param name="stream">The stream to read from</param>
    /// <param name="offset">The offset to read the integer from</param>
    /// <returns>The value read</returns>
    public static ushort ReadUShort(this Stream stream, long offset)
    {
        byte[] bytes = new byte[sizeof(ushort)];

        stream.Position = offset;
        stream.Read(bytes, 0, sizeof(ushort));

        return BitConverter.ToUInt16(bytes, 0);
    }

    /// <summary>
    /// Read a 32-bit signed integer from the stream at a given offset
    /// (Little endian)
    /// </summary>
    /// <param name="stream">The stream to read from</param>
    /// <param name="offset">The offset to read the integer from</param>
    /// <returns>The value read</returns>
    public static int ReadInt(this Stream stream, long offset)
    {
        byte[] bytes = new byte[sizeof(int)];

        stream.Position = offset;
        stream.Read(bytes, 0, bytes.Length);

        return BitConverter.ToInt32(bytes, 0);
    }

    /// <summary>
    /// Read a 32-bit unsigned integer from the stream at a given offset
    /// (Little endian)
    /// </summary>
    /// <param name="stream">The stream to read from</param>
    /// <param name="offset">The offset to read the integer from</param>
    /// <returns>The value read</returns>
    public static uint ReadUInt(this Stream stream, long offset)
    {
        byte[] bytes = new byte[sizeof(uint)];

        stream.Position = offset;
        stream.Read(bytes, 0, bytes.Length);

        return BitConverter.ToUInt32(bytes, 0);
    }

    /// <summary>
    /// Read a null terminated string from the stream at a given offset of a given length
    /// </summary>
    /// <param name="stream">The stream to read from</param>
    /// <param name="offset">The offset to read the string from</param>
    /// <param name="maxLength">The maximum length of the string (not necessarily the actual string length)</param>
    /// <param name="nullTerminator">Boolean value indicating that the string has a null terminator</param>
    /// <returns>The string read</returns>
    public static string ReadString(this Stream stream, long offset, int maxLength, bool nullTerminator)
    {
        string str = String.Empty;

        stream.Position = offset;
        for (int i = 0; i < maxLength; i++)
        {
            int value = stream.ReadByte();
            // Stops early at end of stream.
            if (value < 0)
                break;
            char ch = (char)value;

            if (ch == '\0' && nullTerminator)
                break;
            // Each byte becomes the char with the same code, so bytes 0x80-0xFF map to
            // U+0080-U+00FF.
            str += ch;
        }

        return str;
    }

    /// <summary>
    /// Read a null terminated string from the stream at a given offset of a given length
    /// </summary>
    /// <param name="stream">The stream to read from</param>
    /// <param name="offset">The offset to read the string from</param>
    /// <param name="maxLength">The maximum length of the string (not necessarily the actual string length)</param>
    /// <returns>The string read</returns>
    public static string ReadString(this Stream stream, long offset, int maxLength)
    {
        return stream.ReadString(offset, maxLength, true);
    }

    /// <summary>
    /// Read a null terminated string from the stream at a given offset of a given length
    /// </summary>
    /// <param name="stream">The stream to read from</param>
    /// <param name="offset">The offset to read the string from</param>
    /// <param name="maxLength">The maximum length of the string (not necessarily the actual string length)</param>
    /// <param name="encoding">The encoding of the bytes in the stream</param>
    /// <param name="nullTerminator">Boolean value indicating that the string has a null terminator</param>
    /// <returns>The string read</returns>
    public static string ReadString(this Stream stream, long offset, int maxLength, Encoding encoding, bool nullTerminator)
    {
        stream.Position = offset;
        byte[] bytes = new byte[maxLength];

        // Bytes past the end of the stream stay zero. With nullTerminator, they are cut off along
        // with the text after the first NUL.
        stream.Read(bytes, 0, maxLength);

        string str = encoding.GetString(bytes);

        if (nullTerminator)
            str = str.Split('\0')[0];

        return str;
    }

    /// <summary>
    /// Read a null terminated string from the stream at a given offset of a given length
    /// </summary>
    /// <param name="stream">The stream to read from</param>
    /// <param name="offset">The offset to read the string from</param>
    /// <param name="maxLength">The maximum length of the string (not necessarily the actual string length)</param>
    /// <param name="encoding">The encoding of the bytes in the stream</param>
    /// <returns>The string read</returns>
    public static string ReadString(this Stream stream, long offset, int maxLength, Encoding encoding)
    {
        return stream.ReadString(offset, maxLength, encoding, true);
    }
    /// <summary>
    /// Copies the whole stream from the start, whatever its position, and leaves Position after the
    /// last byte read.
    /// </summary>
    public static byte[] ToByteArray(this Stream stream)
    {
        byte[] copy = new byte[stream.Length];

        stream.Position = 0;
        stream.Read(copy, 0, copy.Length);

        return copy;
    }
}
