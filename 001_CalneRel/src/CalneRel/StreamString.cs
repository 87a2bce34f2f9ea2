/*
 * Sends strings and byte arrays over a stream as length-prefixed messages, with the length written
 * high byte first. StreamString uses a two-byte prefix and UTF-16 text, so a string is limited to
 * 65535 bytes; StreamByteArray uses a four-byte prefix. Each write flushes the stream, and each
 * read expects the writer to use the same format. Read and write failures are rethrown wrapped
 * with the cause.
 */
using System;
using System.IO;
using System.Text;

/// <summary>
/// Summary description for StreamString
/// </summary>
public class StreamString
{
    private Stream ioStream;
    private UnicodeEncoding streamEncoding;

    public StreamString(Stream ioStream)
    {
        this.ioStream = ioStream;
        streamEncoding = new UnicodeEncoding();
    }

    public string ReadString()
    {
        try
        {
            int len = 0;

            // Two-byte big-endian length: bytes 1 and 44 give 1 × 256 + 44 = 300 bytes, which is
            // 150 UTF-16 characters.
            len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            var inBuffer = new byte[len];
            ioStream.ReadExactly(inBuffer, 0, len);

            return streamEncoding.GetString(inBuffer);
        }
        catch (Exception ex)
        {
            throw new Exception("Error leyendo cadena:" + ex.Message, ex);
        }
    }

    public int WriteString(string outString)
    {
        try
        {
            // UnicodeEncoding.GetBytes gives two bytes per UTF-16 code unit and no byte order
            // mark, so "abc" becomes 6 bytes with the prefix 0 and 6.
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // Longer text has only its first 65535 bytes written after the prefix.
            if (len > UInt16.MaxValue)
            {
                len = (int)UInt16.MaxValue;
            }
            ioStream.WriteByte(Convert.ToByte(len / 256));
            ioStream.WriteByte(Convert.ToByte(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();
            return outBuffer.Length + 2;
        }
        catch (Exception ex)
        {
            throw new Exception("Error escribiendo cadena:" + ex.Message, ex);

        }
    }
}

/// <summary>
/// Clase para leer un array de bytes
/// </summary>
public class StreamByteArray
{
    private Stream ioStream;

    public StreamByteArray(Stream ioStream)
    {
        this.ioStream = ioStream;
    }

    public byte[] ReadByteArray()
    {
        try
        {
            int len = 0;

            // Four-byte big-endian length, matching WriteByteArray: a 70000-byte array arrives as
            // 0, 1, 17, 112, giving 65536 + 17 × 256 + 112.
            len = ioStream.ReadByte() * 16777216;
            len += ioStream.ReadByte() * 65536;
            len += ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            var inBuffer = new byte[len];
            ioStream.ReadExactly(inBuffer, 0, len);

            return inBuffer;
        }
        catch (Exception ex)
        {
            throw new Exception("Error leyendo ByteArray:" + ex.Message, ex);
        }
    }

    public int WriteByteArray(byte[] outBuffer)
    {
        try
        {
            int len = outBuffer.Length;
            ioStream.WriteByte(Convert.ToByte((len >> 24) & 255));
            ioStream.WriteByte(Convert.ToByte((len >> 16) & 255));
            ioStream.WriteByte(Convert.ToByte((len >> 8) & 255));
            ioStream.WriteByte(Convert.ToByte(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();
            return outBuffer.Length + 4;
        }
        catch (Exception ex)
        {
            throw new Exception("Error escribiendo ByteArray:" + ex.Message, ex);

        }
    }
}
