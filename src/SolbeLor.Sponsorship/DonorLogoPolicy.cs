/*
 * Checks that donor logo bytes form a small, plain PNG and returns its size. IsValidPng screens
 * length and signature, then TryValidateChunks walks the chunks, verifying each CRC via
 * ComputeCrc32, requiring IHDR first, gathering IDAT data and ending at IEND with nothing after
 * it. HasValidInflatedScanlines then inflates that data to exactly the expected row bytes. Any
 * other chunk type rejects the file.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace SolbeLor.Sponsorship;

public static class DonorLogoPolicy
{
    public const int MaximumLogoBytes = 524_288;
    public const int MinimumLogoDimension = 32;
    public const int MaximumLogoDimension = 2_048;
    private static ReadOnlySpan<byte> PngSignature =>
    [
        137, 80, 78, 71, 13, 10, 26, 10
    ];

    public static bool IsValidPng(ReadOnlySpan<byte> bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        // Length limits run first so the signature slice stays in range.
        if (bytes.Length is < 57 or > MaximumLogoBytes
            || !bytes[..PngSignature.Length].SequenceEqual(PngSignature)
            || !TryValidateChunks(bytes, out var decodedWidth, out var decodedHeight, out var imageData)
            || decodedWidth is < MinimumLogoDimension or > MaximumLogoDimension
            || decodedHeight is < MinimumLogoDimension or > MaximumLogoDimension)
        {
            return false;
        }

        // Both values are at most 2048 here, so these conversions cannot overflow.
        var measuredWidth = checked((int)decodedWidth);
        var measuredHeight = checked((int)decodedHeight);
        if (!HasValidInflatedScanlines(imageData, measuredWidth, measuredHeight))
        {
            return false;
        }
        width = measuredWidth;
        height = measuredHeight;
        return true;
    }

    private static uint ReadBigEndianUInt32(ReadOnlySpan<byte> value)
        => ((uint)value[0] << 24) | ((uint)value[1] << 16) | ((uint)value[2] << 8) | value[3];

    private static bool TryValidateChunks(
        ReadOnlySpan<byte> bytes,
        out uint width,
        out uint height,
        out byte[] imageData)
    {
        width = 0;
        height = 0;
        imageData = [];
        var hasHeader = false;
        var hasData = false;
        var hasEnd = false;
        var position = PngSignature.Length;
        using var compressed = new MemoryStream(Math.Min(bytes.Length, MaximumLogoBytes));
        // A chunk needs at least 12 bytes for length, type and CRC; leftovers shorter than that
        // fail the final position check.
        while (position <= bytes.Length - 12)
        {
            var rawLength = ReadBigEndianUInt32(bytes.Slice(position, 4));
            // Capping the length first keeps the int conversion below from overflowing.
            if (rawLength > MaximumLogoBytes)
            {
                return false;
            }
            var length = checked((int)rawLength);
            var typeOffset = position + 4;
            var dataOffset = position + 8;
            // The 4L widens the sum to long so a large length cannot wrap before being compared
            // with the buffer size.
            if (dataOffset + length + 4L > bytes.Length)
            {
                return false;
            }
            var crcOffset = dataOffset + length;
            var nextPosition = crcOffset + 4;
            var type = bytes.Slice(typeOffset, 4);
            // The CRC covers the type and data fields but not the length, as the PNG format
            // defines.
            var expectedCrc = ComputeCrc32(bytes.Slice(typeOffset, 4 + length));
            var actualCrc = ReadBigEndianUInt32(bytes.Slice(crcOffset, 4));
            if (expectedCrc != actualCrc)
            {
                return false;
            }
            if (type.SequenceEqual("IHDR"u8))
            {
                if (hasHeader || position != PngSignature.Length || length != 13 || hasData)
                {
                    return false;
                }
                width = ReadBigEndianUInt32(bytes.Slice(dataOffset, 4));
                height = ReadBigEndianUInt32(bytes.Slice(dataOffset + 4, 4));
                // Bit depth 8, colour type 6 (RGBA), and zero compression, filter and interlace
                // methods are the only accepted header values.
                if (bytes[dataOffset + 8] != 8 || bytes[dataOffset + 9] != 6
                    || bytes[dataOffset + 10] != 0 || bytes[dataOffset + 11] != 0
                    || bytes[dataOffset + 12] != 0)
                {
                    return false;
                }
                hasHeader = true;
            }
            else if (type.SequenceEqual("IDAT"u8))
            {
                // Image data may span several IDAT chunks; they are concatenated in order, with
                // the running total capped at MaximumLogoBytes.
                if (!hasHeader || hasEnd || length == 0
                    || compressed.Length + length > MaximumLogoBytes)
                {
                    return false;
                }
                compressed.Write(bytes.Slice(dataOffset, length));
                hasData = true;
            }
            else if (type.SequenceEqual("IEND"u8))
            {
                if (!hasHeader || !hasData || hasEnd || length != 0)
                {
                    return false;
                }
                hasEnd = true;
                position = nextPosition;
                break;
            }
            else
            {
                // Reject ancillary and metadata chunks instead of preserving unknown payloads.
                return false;
            }
            position = nextPosition;
        }
        // position equals bytes.Length only when IEND was the last chunk with nothing after it.
        if (!hasEnd || position != bytes.Length || compressed.Length == 0)
        {
            return false;
        }
        imageData = compressed.ToArray();
        return true;
    }

    private static bool HasValidInflatedScanlines(byte[] compressed, int width, int height)
    {
        int bytesPerScanline, totalLength;
        try
        {
            bytesPerScanline = checked(width * 4);
            // Each row is a filter byte plus four bytes per pixel: a 32 by 32 logo gives 129 bytes
            // per row, 4128 in all.
            totalLength = checked((bytesPerScanline + 1) * height);
        }
        catch (OverflowException)
        {
            return false;
        }
        var inflated = new byte[totalLength];
        try
        {
            using var input = new MemoryStream(compressed, false);
            using var inflater = new ZLibStream(input, CompressionMode.Decompress, leaveOpen: false);
            var offset = 0;
            while (offset < inflated.Length)
            {
                // A zero read before the buffer is full means the stream is too short.
                var read = inflater.Read(inflated, offset, inflated.Length - offset);
                if (read == 0)
                {
                    return false;
                }
                offset += read;
            }
            // Extra bytes past the expected length also reject the image.
            if (inflater.ReadByte() != -1)
            {
                return false;
            }
        }
        catch (InvalidDataException)
        {
            return false;
        }
        for (var y = 0; y < height; y++)
        {
            // PNG defines filter types 0 to 4, so a larger leading byte marks a malformed row.
            if (inflated[y * (bytesPerScanline + 1)] > 4)
            {
                return false;
            }
        }
        return true;
    }

    private static uint ComputeCrc32(ReadOnlySpan<byte> bytes)
    {
        var crc = uint.MaxValue;
        foreach (var value in bytes)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                // Negating the low bit gives all ones or zero, so the reflected polynomial is
                // XORed in only when that bit is set.
                crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
        }
        return crc ^ uint.MaxValue;
    }
}
