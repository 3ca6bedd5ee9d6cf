/*
 * Checks the byte streams from ThermalRasterizer and EscPosBuilder against expected strings built
 * from the constants below. Covers the framing of a receipt, dividers and wrapping at each paper
 * width, marker rows, HTML stripping, the drawer kick and the GS ! size bits.
 */
using System.Text;
using ServiceAgent.Helpers;
using ServiceAgent.Services;

namespace ServiceAgent.Tests;

/// <summary>
/// Receipts through the rasterizer and the builder; bytes are read as Latin-1 text so that whole
/// ESC/POS streams can be compared in one string.
/// </summary>
public class RasterizerTests
{
    private const string Init = "\u001b@";
    private const string FeedAndPartialCut = "\u001bd\u0003\u001dV\u0001";
    private const string Centre = "\u001ba\u0001";
    private const string Left = "\u001ba\u0000";

    private readonly IThermalRasterizer _rasterizer = new ThermalRasterizer();

    /// <summary>
    /// Latin-1 maps each byte 0 to 255 to one char of the same value, so a wrong byte shows as one
    /// wrong char and no byte is lost.
    /// </summary>
    private static string Text(byte[] bytes) => Encoding.Latin1.GetString(bytes);

    [Fact]
    public void TextReceiptIsFramedByInitAndFeedAndPartialCut()
    {
        Assert.Equal(Init + "Hello\n" + FeedAndPartialCut, Text(_rasterizer.RasterizeTextToEscPos("Hello")));
    }

    [Theory]
    [InlineData(80, 48)]
    [InlineData(58, 32)]
    public void DividersAndLongRowsFollowThePaperWidth(int widthMm, int chars)
    {
        // At 80 mm a line is 48 chars. " --- " and "===" each become a full row of 48 dashes, and
        // 100 x's wrap into 48, 48 and 4.
        string receipt = Text(_rasterizer.RasterizeTextToEscPos($" --- \n===\n{new string('x', chars * 2 + 4)}", widthMm));

        string dashes = new string('-', chars) + "\n";
        string chunk = new string('x', chars) + "\n";
        Assert.Equal(Init + dashes + dashes + chunk + chunk + "xxxx\n" + FeedAndPartialCut, receipt);
    }

    [Fact]
    public void MarkerRowsBecomeCentredCodesAndBadLogosAreDropped()
    {
        string logo = Convert.ToBase64String(Enumerable.Repeat((byte)0xAA, 64).ToArray());
        string receipt = Text(_rasterizer.RasterizeTextToEscPos(
            $"[QR:abc]\n[BARCODE:123]\n[LOGO:{logo}]\n[LOGO:not base64!]\nEnd"));

        string qr = "\u001d(k\u0004\u00001A2\u0000" + "\u001d(k\u0003\u00001C\u0006" + "\u001d(k\u0003\u00001E0"
            + "\u001d(k\u0006\u00001P0abc" + "\u001d(k\u0003\u00001Q0\n";
        string barcode = "\u001dhP\u001dw\u0002\u001dH\u0002" + "\u001dkI\u0005{B123\n";
        string bitmap = "\u001dv0\u0000 \u0000\u0002\u0000" + new string('\u00aa', 64) + "\n";
        // Each code row is wrapped in Centre and then Left. The logo that is not base64 leaves
        // nothing at all, not even a newline.
        Assert.Equal(Init + Centre + qr + Left + Centre + barcode + Left + Centre + bitmap + Left
            + "End\n" + FeedAndPartialCut, receipt);
    }

    [Fact]
    public void HtmlIsStrippedToLinesWithEntitiesDecoded()
    {
        string receipt = Text(_rasterizer.ConvertHtmlToEscPos("<h1>Shop</h1><b>Tea</b> &amp; cake<br/>&quot;1&quot;"));

        Assert.Equal(Init + "\nShop\nTea & cake\n\"1\"\n" + FeedAndPartialCut, receipt);
        // Empty HTML gives no bytes at all, not even Init and the cut.
        Assert.Empty(_rasterizer.ConvertHtmlToEscPos(""));
    }

    [Theory]
    [InlineData(2, 0x00)]
    [InlineData(5, 0x01)]
    public void CashDrawerKickPulsesThePin(int pin, byte pinByte)
    {
        // Only the pin byte changes: pin 2 gives 0x00, pin 5 gives 0x01.
        Assert.Equal(new byte[] { 0x1B, 0x70, pinByte, 0x19, 0xFA }, EscPosBuilder.GetCashDrawerKickBytes(pin));
    }

    [Theory]
    [InlineData(true, false, 0x10)]
    [InlineData(false, true, 0x01)]
    [InlineData(true, true, 0x11)]
    [InlineData(false, false, 0x00)]
    public void DoubleWidthAndHeightSetTheirGsBangBits(bool width, bool height, byte mode)
    {
        // Width sets bit 0x10, height sets 0x01, both give 0x11.
        Assert.Equal(new byte[] { 0x1D, 0x21, mode }, new EscPosBuilder().SetDoubleWidthHeight(width, height).Build());
    }
}
