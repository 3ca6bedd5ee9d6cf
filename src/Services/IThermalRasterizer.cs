namespace ServiceAgent.Services;

/// <summary>
/// Turns receipt content into one ESC/POS byte stream for a thermal printer of the given paper width.
/// </summary>
public interface IThermalRasterizer
{
    byte[] RasterizeTextToEscPos(string content, int widthMm = 80);

    byte[] ConvertHtmlToEscPos(string htmlContent, int widthMm = 80);
}
