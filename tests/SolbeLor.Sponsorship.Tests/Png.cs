/*
 * Assembles test PNGs: Header, Data and End each return a whole chunk with length and CRC, and
 * File puts the signature before chunks in the order given. Tests can therefore drop, reorder,
 * corrupt or add chunks freely.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Linq;
using System.Text;

namespace SolbeLor.Sponsorship.Tests;

// Builds PNG files in memory, chunk by chunk, for the tests.
internal static class Png
{
    public static readonly byte[] End = Chunk("IEND", []);

    public static byte[] Valid(int width, int height) => File(Header(width, height), Data(width, height), End);

    /// <summary>
    /// File adds no chunks itself, so a missing IEND or wrong order passes through as given.
    /// </summary>
    public static byte[] File(params byte[][] chunks) => [137, 80, 78, 71, 13, 10, 26, 10, .. chunks.SelectMany(chunk => chunk)];

    public static byte[] Header(
        int width,
        int height,
        byte depth = 8,
        byte colour = 6,
        byte compression = 0,
        byte filter = 0,
        byte interlace = 0,
        int padding = 0)
    {
        // padding appends zero bytes after the 13 IHDR field bytes.
        var data = new byte[13 + padding];
        BinaryPrimitives.WriteInt32BigEndian(data, width);
        BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(4), height);
        (data[8], data[9], data[10], data[11], data[12]) = (depth, colour, compression, filter, interlace);
        return Chunk("IHDR", data);
    }

    public static byte[] Data(int width, int height) => Chunk("IDAT", Deflate(Scanlines(width, height)));

    // Random RGBA pixels, each scanline led by filter type 0.
    public static byte[] Scanlines(int width, int height)
    {
        // One filter byte plus 4 bytes per RGBA pixel: width 32 gives 129.
        var stride = width * 4 + 1;
        var raw = new byte[stride * height];
        // The fixed seed gives the same bytes for the same size on every call.
        new Random(1).NextBytes(raw);
        for (var y = 0; y < height; y++)
        {
            raw[y * stride] = 0;
        }
        return raw;
    }

    public static byte[] Deflate(byte[] raw)
    {
        using var output = new MemoryStream();
        // Disposing the zlib stream before ToArray writes its final block and Adler-32 trailer;
        // otherwise the output is cut short.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal))
        {
            zlib.Write(raw);
        }
        return output.ToArray();
    }

    public static byte[] Chunk(string type, byte[] data)
    {
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        var chunk = new byte[body.Length + 8];
        // The length counts only the data, not the type or CRC.
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
        body.CopyTo(chunk, 4);
        // The CRC covers type and data but not the length.
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(body.Length + 4), Crc32.HashToUInt32(body));
        return chunk;
    }
}
