using ServiceAgent.Helpers;

namespace ServiceAgent.Services;

/// <summary>
/// Turns plain text with a few bracketed markers into one ESC/POS byte stream; every receipt starts
/// with Init and ends with a feed and a partial cut.
/// </summary>
public class ThermalRasterizer : IThermalRasterizer
{
    public byte[] RasterizeTextToEscPos(string content, int widthMm = 80)
    {
        // Text → ESC/POS formatter which wraps and prints content in thermal-grade formatting
        // (80mm = 48 chars/line, 58mm = 32 chars/line).

        int maxLineLen = widthMm == 58 ? 32 : 48;
        // A fresh builder per call, so nothing carries over between receipts.
        EscPosBuilder builder = new EscPosBuilder();

        // Initialize printer
        builder.Init();

        // Split text into lines and wrap clean boundaries
        string[] lines = content.Split(new[] { "\r\n", "\r", "\n" }, System.StringSplitOptions.None);
        foreach (string row in lines)
        {
            // Markers and dividers are matched on the trimmed row, so surrounding spaces don't
            // stop them.
            string trimmedRow = row.Trim();

            // Identify special commands or dividers
            if (trimmedRow == "---" || trimmedRow == "===")
            {
                // Both "---" and "===" print the same dashed line, as wide as the paper: 48 dashes
                // at 80mm, 32 at 58mm.
                builder.PrintLine(new string('-', maxLineLen));
                continue;
            }

            // Interception of dynamically generated barcode/QR/Logo sequences
            // [QR:data]
            if (trimmedRow.StartsWith("[QR:", System.StringComparison.OrdinalIgnoreCase) && trimmedRow.EndsWith("]"))
            {
                // Drops the 4-char "[QR:" prefix and the closing "]": "[QR:abc]" has length 8, so
                // Substring(4, 3) gives "abc". An empty payload prints nothing, since PrintQrCode
                // returns on blank data.
                string qrData = trimmedRow.Substring(4, trimmedRow.Length - 5);
                builder.AlignCenter()
                       .PrintQrCode(qrData, moduleSize: 6)
                       .AlignLeft();
                continue;
            }

            // [BARCODE:data]
            if (trimmedRow.StartsWith("[BARCODE:", System.StringComparison.OrdinalIgnoreCase) && trimmedRow.EndsWith("]"))
            {
                // "[BARCODE:" is 9 chars, so the payload starts at 9 and is length minus 10.
                // Barcodes are always Code 128 here.
                string bcData = trimmedRow.Substring(9, trimmedRow.Length - 10);
                builder.AlignCenter()
                       .PrintBarcode(bcData, "CODE128", height: 80, width: 2)
                       .AlignLeft();
                continue;
            }

            // [LOGO:base64data] - Base64 monochrome bitmap
            if (trimmedRow.StartsWith("[LOGO:", System.StringComparison.OrdinalIgnoreCase) && trimmedRow.EndsWith("]"))
            {
                // "[LOGO:" is 6 chars; the rest up to "]" is taken as base64.
                string logoBase64 = trimmedRow.Substring(6, trimmedRow.Length - 7);
                try
                {
                    byte[] bmpBuffer = System.Convert.FromBase64String(logoBase64);
                    // Logo width 256 pixels (32 bytes per row) monochrome
                    int w = 256;
                    // Height is one row per 32 bytes, rounded down: 1024 bytes give 32 rows.
                    // Leftover bytes past a full row are not printed. The 64 fallback is only
                    // reached for a zero-length decode, which PrintMonochromeBitmap then skips.
                    int h = bmpBuffer.Length > 0 ? (bmpBuffer.Length / 32) : 64;
                    builder.AlignCenter()
                           .PrintMonochromeBitmap(bmpBuffer, w, h)
                           .AlignLeft();
                }
                catch
                {
                    // invalid logo data is skipped
                }
                // Bad base64 drops only this logo line; the rest of the receipt still prints.
                continue;
            }

            // Length is checked on the untrimmed row, so leading spaces count and are printed. The
            // count is in UTF-16 chars, not printed cells.
            if (row.Length <= maxLineLen)
            {
                builder.PrintLine(row);
            }
            else
            {
                // Line wrap pagination
                int charOffset = 0;
                // Cuts at a fixed width with no word boundaries: a 100-char row at 48 gives chunks
                // of 48, 48 and 4.
                while (charOffset < row.Length)
                {
                    int chunkLen = System.Math.Min(maxLineLen, row.Length - charOffset);
                    builder.PrintLine(row.Substring(charOffset, chunkLen));
                    charOffset += chunkLen;
                }
            }
        }

        // Feed spacing and partial cut
        builder.FeedLines(3);
        // Partial cut (GS V 1) after three fed lines.
        builder.CutPaper(fullCut: false);
        return builder.Build();
    }

    /// <summary>
    /// Empty or null HTML gives an empty array, not an Init-only stream.
    /// </summary>
    public byte[] ConvertHtmlToEscPos(string htmlContent, int widthMm = 80)
    {
        if (string.IsNullOrEmpty(htmlContent))
            return System.Array.Empty<byte>();

        // 1. Strip HTML markup and document wrappers
        string plainText = htmlContent;

        // Replace common block-breaking tags with newlines
        plainText = System.Text.RegularExpressions.Regex.Replace(plainText, @"<(br|p|div|tr|h[1-6])(\s[^>]*)?/?>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Opening and closing block tags both give newlines, so "<p>a</p>" yields a blank line
        // around "a"; <br> has only the first form.
        plainText = System.Text.RegularExpressions.Regex.Replace(plainText, @"</(p|div|tr|h[1-6])>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // Strip all remaining tags
        plainText = System.Text.RegularExpressions.Regex.Replace(plainText, @"<.*?>", string.Empty);

        // Decode HTML entities (e.g., &quot; to ", &amp; to &, &nbsp; to space)
        plainText = System.Net.WebUtility.HtmlDecode(plainText);

        // 2. Delegate to specialized rasterizer
        return RasterizeTextToEscPos(plainText, widthMm);
    }
}
