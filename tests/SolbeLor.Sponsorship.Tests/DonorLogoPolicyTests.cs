/*
 * Checks DonorLogoPolicy.IsValidPng against PNGs built by Png: one 300x40 RGBA file must pass and
 * report its size. Each theory case breaks one rule in an otherwise well-formed file, and every
 * rejection must also leave width and height at 0.
 */
using System.Linq;
using Xunit;

namespace SolbeLor.Sponsorship.Tests;

public class DonorLogoPolicyTests
{
    [Fact]
    public void AcceptsRgbaPngAndGivesItsSize()
    {
        Assert.True(DonorLogoPolicy.IsValidPng(Png.Valid(300, 40), out var width, out var height));
        Assert.Equal((300, 40), (width, height));
    }

    public static TheoryData<string, byte[]> SizeAndSignature => new()
    {
        { "empty", [] },
        { "wrong signature", [0, .. Png.Valid(32, 32)[1..]] },
        // Valid but for its size: the image data split into one-byte IDAT chunks.
        {
            "over MaximumLogoBytes",
            Png.File([Png.Header(104, 100), .. Png.Deflate(Png.Scanlines(104, 100)).Chunk(1).Select(part => Png.Chunk("IDAT", part)), Png.End])
        },
    };

    public static TheoryData<string, byte[]> DimensionBounds => new()
    {
        { "width under minimum", Png.Valid(31, 32) },
        { "height under minimum", Png.Valid(32, 31) },
        { "width over maximum", Png.Valid(2049, 32) },
        { "height over maximum", Png.Valid(32, 2049) },
    };

    public static TheoryData<string, byte[]> HeaderForm => new()
    {
        { "bit depth 16", WithHeader(Png.Header(32, 32, depth: 16)) },
        { "colour type RGB", WithHeader(Png.Header(32, 32, colour: 2)) },
        { "compression method 1", WithHeader(Png.Header(32, 32, compression: 1)) },
        { "filter method 1", WithHeader(Png.Header(32, 32, filter: 1)) },
        { "interlaced", WithHeader(Png.Header(32, 32, interlace: 1)) },
        { "IHDR of 14 bytes", WithHeader(Png.Header(32, 32, padding: 1)) },
    };

    public static TheoryData<string, byte[]> ChunkOrderAndKinds => new()
    {
        { "IDAT before IHDR", Png.File(Png.Data(32, 32), Png.Header(32, 32), Png.End) },
        { "tEXt chunk", Png.File(Png.Header(32, 32), Png.Chunk("tEXt", "Comment\0logo"u8.ToArray()), Png.Data(32, 32), Png.End) },
        { "no IEND", Png.File(Png.Header(32, 32), Png.Data(32, 32)) },
        { "bytes after IEND", [.. Png.Valid(32, 32), 0] },
        { "wrong CRC", Png.File(Png.Header(32, 32), Png.Data(32, 32), [.. Png.End[..^1], 0]) },
    };

    public static TheoryData<string, byte[]> ImageData => new()
    {
        { "filter type 5 on the last scanline", WithImageData(Png.Deflate([.. Png.Scanlines(32, 32)[..^129], 5, .. new byte[128]])) },
        { "one inflated byte too few", WithImageData(Png.Deflate(Png.Scanlines(32, 32)[..^1])) },
        { "one inflated byte too many", WithImageData(Png.Deflate([.. Png.Scanlines(32, 32), 0])) },
        { "not zlib data", WithImageData(Png.Scanlines(32, 32)) },
    };

    [Theory, MemberData(nameof(SizeAndSignature))]
    public void RejectsWrongSizeOrSignature(string rule, byte[] png) => AssertRejected(rule, png);

    [Theory, MemberData(nameof(DimensionBounds))]
    public void RejectsDimensionsOutOfBounds(string rule, byte[] png) => AssertRejected(rule, png);

    [Theory, MemberData(nameof(HeaderForm))]
    public void RejectsHeaderOtherThan8BitRgba(string rule, byte[] png) => AssertRejected(rule, png);

    [Theory, MemberData(nameof(ChunkOrderAndKinds))]
    public void RejectsWrongChunkOrderOrKind(string rule, byte[] png) => AssertRejected(rule, png);

    [Theory, MemberData(nameof(ImageData))]
    public void RejectsImageDataThatIsNotItsScanlines(string rule, byte[] png) => AssertRejected(rule, png);

    private static byte[] WithHeader(byte[] header) => Png.File(header, Png.Data(32, 32), Png.End);

    private static byte[] WithImageData(byte[] compressed)
        => Png.File(Png.Header(32, 32), Png.Chunk("IDAT", compressed), Png.End);

    private static void AssertRejected(string rule, byte[] png)
    {
        // rule names the case in the failure message.
        Assert.False(DonorLogoPolicy.IsValidPng(png, out var width, out var height), rule);
        Assert.Equal((0, 0), (width, height));
    }
}
