using System.Text;

namespace ServiceAgent.Helpers;

/// <summary>
/// Zero-dependency .NET builder for thermal-grade ESC/POS commands.
/// Encodes commands directly to standard raw ASCII/UTF-8 byte streams.
/// </summary>
public class EscPosBuilder
{
    /// <summary>
    /// Commands pile up here in call order; Build copies them out, and the builder can keep adding
    /// after.
    /// </summary>
    private readonly MemoryStream _stream = new MemoryStream();

    /// <summary>
    /// Initializes printer hardware
    /// </summary>
    public EscPosBuilder Init()
    {
        // ESC @ (Initialize Printer)
        _stream.Write(new byte[] { 0x1B, 0x40 }, 0, 2);
        return this;
    }

    /// <summary>
    /// Sets text justification to Left (default)
    /// </summary>
    public EscPosBuilder AlignLeft()
    {
        // ESC a n=0
        _stream.Write(new byte[] { 0x1B, 0x61, 0x00 }, 0, 3);
        return this;
    }

    /// <summary>
    /// Sets text justification to Center
    /// </summary>
    public EscPosBuilder AlignCenter()
    {
        // ESC a n=1
        _stream.Write(new byte[] { 0x1B, 0x61, 0x01 }, 0, 3);
        return this;
    }

    /// <summary>
    /// Sets text justification to Right
    /// </summary>
    public EscPosBuilder AlignRight()
    {
        // ESC a n=2
        _stream.Write(new byte[] { 0x1B, 0x61, 0x02 }, 0, 3);
        return this;
    }

    /// <summary>
    /// Toggles emphasized mode (Bold)
    /// </summary>
    public EscPosBuilder SetBold(bool enable)
    {
        // ESC E n
        _stream.Write(new byte[] { 0x1B, 0x45, (byte)(enable ? 1 : 0) }, 0, 3);
        return this;
    }

    /// <summary>
    /// Toggles underline mode
    /// </summary>
    public EscPosBuilder SetUnderline(bool enable)
    {
        // ESC - n
        _stream.Write(new byte[] { 0x1B, 0x2D, (byte)(enable ? 1 : 0) }, 0, 3);
        return this;
    }

    /// <summary>
    /// Toggles double character width and/or height (GS ! mode).
    /// </summary>
    public EscPosBuilder SetDoubleWidthHeight(bool width, bool height)
    {
        // GS ! n (Bits 0-3: height magnification, Bits 4-7: width magnification)
        byte modeByte = 0x00;
        // Width and height bits are independent; both set gives 0x11.
        if (width)  modeByte |= 0x10; // Width double scale (Bit 4)
        if (height) modeByte |= 0x01; // Height double scale (Bit 0)

        _stream.Write(new byte[] { 0x1D, 0x21, modeByte }, 0, 3);
        return this;
    }

    /// <summary>
    /// Prints text line content and ends with line feed
    /// </summary>
    public EscPosBuilder PrintLine(string text = "")
    {
        if (!string.IsNullOrEmpty(text))
        {
            // Text is sent as UTF-8 bytes; characters outside ASCII print right only if the
            // printer's code page reads them.
            byte[] textBytes = Encoding.UTF8.GetBytes(text);
            _stream.Write(textBytes, 0, textBytes.Length);
        }
        // LF
        _stream.Write(new byte[] { 0x0A }, 0, 1);
        return this;
    }

    /// <summary>
    /// Feeds paper lines forward (e.g. 3 lines)
    /// </summary>
    public EscPosBuilder FeedLines(int count = 1)
    {
        // ESC d n (Feed n lines)
        _stream.Write(new byte[] { 0x1B, 0x64, (byte)Math.Clamp(count, 1, 255) }, 0, 3);
        return this;
    }

    /// <summary>
    /// Cuts paper (if hardware supports cutter)
    /// </summary>
    public EscPosBuilder CutPaper(bool fullCut = false)
    {
        // GS V m (Cut paper. Mode 0 = Full Cut, 1 = Partial Cut)
        byte m = fullCut ? (byte)0x00 : (byte)0x01;
        _stream.Write(new byte[] { 0x1D, 0x56, m }, 0, 3);
        return this;
    }

    /// <summary>
    /// Sends standard ESC p hardware drawer trigger command
    /// </summary>
    public EscPosBuilder OpenCashDrawer(int pin = 2)
    {
        // ESC p m t1 t2
        // m = 0 (Pin 2), 1 (Pin 5)
        // t1 = 25 (pulse ON time = 25 * 2ms = 50ms)
        // t2 = 250 (pulse OFF time = 250 * 2ms = 500ms)
        byte m = (byte)(pin == 5 ? 1 : 0);
        // 0x19 = 25 and 0xFA = 250, the on/off times in the comment above. Any pin other than 5
        // fires pin 2.
        _stream.Write(new byte[] { 0x1B, 0x70, m, 0x19, 0xFA }, 0, 5);
        return this;
    }

    /// <summary>
    /// Plays audible buzzer signal (e.g. 1 short beep)
    /// </summary>
    public EscPosBuilder SoundBuzzer(int count = 1)
    {
        // ESC B n t (n = count 1-9, t = beep duration 1-9 * 100ms)
        _stream.Write(new byte[] { 0x1B, 0x42, (byte)Math.Clamp(count, 1, 9), 0x02 }, 0, 4);
        return this;
    }

    /// <summary>
    /// Prints standard ESC/POS monochrome QR Code (GS ( k sequence).
    /// </summary>
    public EscPosBuilder PrintQrCode(string content, int moduleSize = 6)
    {
        if (string.IsNullOrWhiteSpace(content))
            return this;

        byte[] contentBytes = Encoding.UTF8.GetBytes(content);
        // The store block length counts three bytes (49 80 48) plus the data; 100 bytes of data
        // give pL = 103, sent as 103 and 0.
        int pL = contentBytes.Length + 3;
        byte pL_low  = (byte)(pL % 256);
        byte pL_high = (byte)(pL / 256);

        // 1. Configure QR Model (Model 2) -> GS ( k pL pH 49 65 50 n
        _stream.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00 }, 0, 9);

        // 2. Configure Module Size -> GS ( k pL pH 49 67 n
        byte n = (byte)Math.Clamp(moduleSize, 1, 16);
        // Module size 1 to 16; larger means a bigger printed code.
        _stream.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, n }, 0, 8);

        // 3. Configure Error Correction Level (L=48) -> GS ( k pL pH 49 69 48
        _stream.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x30 }, 0, 8);

        // 4. Store QR Code Data -> GS ( k pL pH 49 80 48 d...d
        byte[] storeHeader = new byte[] { 0x1D, 0x28, 0x6B, pL_low, pL_high, 0x31, 0x50, 0x30 };
        _stream.Write(storeHeader, 0, storeHeader.Length);
        // The data has to be stored before the print command below, which prints whatever was
        // stored last.
        _stream.Write(contentBytes, 0, contentBytes.Length);

        // 5. Print Stored QR Code Image -> GS ( k pL pH 49 81 48
        _stream.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 }, 0, 8);

        // Line feed
        _stream.Write(new byte[] { 0x0A }, 0, 1);
        return this;
    }

    /// <summary>
    /// Prints standard ESC/POS 1D Barcode (GS k).
    /// </summary>
    public EscPosBuilder PrintBarcode(string barcodeData, string system = "CODE128", int height = 80, int width = 2)
    {
        if (string.IsNullOrWhiteSpace(barcodeData))
            return this;

        // Set barcode height (GS h n)
        _stream.Write(new byte[] { 0x1D, 0x68, (byte)Math.Clamp(height, 20, 255) }, 0, 3);

        // Set barcode width (GS w n) 2-6
        _stream.Write(new byte[] { 0x1D, 0x77, (byte)Math.Clamp(width, 2, 6) }, 0, 3);

        // Print human-readable characters below barcode (GS H n: 0=none, 1=above, and 2=below text)
        _stream.Write(new byte[] { 0x1D, 0x48, 0x02 }, 0, 3);

        // Non-ASCII characters become '?' under ASCII encoding.
        byte[] dataBytes = Encoding.ASCII.GetBytes(barcodeData);
        if (system.Equals("CODE128", StringComparison.OrdinalIgnoreCase))
        {
            // Select character set B for CODE128: GS k 73 n { B {...}
            byte[] code128Data = new byte[dataBytes.Length + 2];
            code128Data[0] = 0x7B; // '{'
            code128Data[1] = 0x42; // 'B'
            Array.Copy(dataBytes, 0, code128Data, 2, dataBytes.Length);

            // The length is one byte, so data longer than 253 chars wraps the count mod 256.
            _stream.Write(new byte[] { 0x1D, 0x6B, 0x49, (byte)code128Data.Length }, 0, 4);
            _stream.Write(code128Data, 0, code128Data.Length);
        }
        else
        {
            // Any other system is printed as CODE39 (GS k m + null-terminated string)
            _stream.Write(new byte[] { 0x1D, 0x6B, 0x04 }, 0, 3); // CODE39
            _stream.Write(dataBytes, 0, dataBytes.Length);
            // Code 39 here is null-terminated rather than length-prefixed.
            _stream.Write(new byte[] { 0x00 }, 0, 1);
        }

        // Line feed
        _stream.Write(new byte[] { 0x0A }, 0, 1);
        return this;
    }

    /// <summary>
    /// Prints 1-bit monochrome packed bitmaps (GS v 0)
    /// </summary>
    public EscPosBuilder PrintMonochromeBitmap(byte[] bwBuffer, int widthPixels, int heightPixels)
    {
        if (bwBuffer == null || bwBuffer.Length == 0 || widthPixels <= 0 || heightPixels <= 0)
            return this;

        // Rows are padded to whole bytes: 256 pixels gives 32 bytes, 250 gives 32 too.
        int bytesPerWidth = (widthPixels + 7) / 8;
        byte xL = (byte)(bytesPerWidth % 256);
        byte xH = (byte)(bytesPerWidth / 256);
        byte yL = (byte)(heightPixels % 256);
        byte yH = (byte)(heightPixels / 256);

        // GS v 0 m xL xH yL yH d...d (m = 0 normal, 1 double width, 2 double height, 3 both double)
        _stream.Write(new byte[] { 0x1D, 0x76, 0x30, 0x00, xL, xH, yL, yH }, 0, 8);

        // Write bitmap payload
        int expectedSize = bytesPerWidth * heightPixels;
        // Excess input is ignored; short input is padded with zeros so the printer still receives
        // the byte count promised in the header.
        if (bwBuffer.Length >= expectedSize)
        {
            _stream.Write(bwBuffer, 0, expectedSize);
        }
        else
        {
            byte[] paddedData = new byte[expectedSize];
            Array.Copy(bwBuffer, paddedData, bwBuffer.Length);
            _stream.Write(paddedData, 0, expectedSize);
        }

        // Line feed
        _stream.Write(new byte[] { 0x0A }, 0, 1);
        return this;
    }

    public byte[] Build() => _stream.ToArray();

    /// <summary>
    /// Generates a standardized ESC/POS cash drawer kick pulse (ESC p m 25 250).
    /// </summary>
    public static byte[] GetCashDrawerKickBytes(int pin = 2)
    {
        // A standalone pulse with no Init, for opening the drawer without printing.
        return new EscPosBuilder().OpenCashDrawer(pin).Build();
    }
}
