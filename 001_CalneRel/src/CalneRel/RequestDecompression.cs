using Anemonis.AspNetCore.RequestDecompression;
using Microsoft.AspNetCore.Http;
using System.IO;
using System.IO.Compression;

/// <summary>
/// Clase de descompresion Hyper-Text-Transfer-Protocol
/// </summary>
public class brDecompressionProvider : IDecompressionProvider
{
    /// <summary>
    /// Wraps the incoming request body in a Brotli decoder.
    /// </summary>
    public Stream CreateStream(Stream outputStream) // returns a decompression stream for the outputStream
    {
        return new BrotliStream(outputStream, CompressionMode.Decompress);
    }

    /// <summary>
    /// Matched against the request's Content-Encoding header.
    /// </summary>
    public string EncodingName // must be "gzip", "deflate", "br", or customized encoding name ("br" for our example)
    {
        get
        {
            return "br";
        }
    }
}
