using System.Diagnostics;
using System.Text.RegularExpressions;
using ServiceAgent.Helpers;
using ServiceAgent.Models;

namespace ServiceAgent.Services;

/// <summary>
/// Reaches the machine's printers through the CUPS command-line client: lpstat and lpoptions list
/// them, and lp takes each job's ESC/POS bytes on standard input as a raw job.
/// </summary>
public class PrinterService
{
    private readonly IThermalRasterizer _rasterizer;

    public PrinterService(IThermalRasterizer rasterizer)
    {
        _rasterizer = rasterizer;
    }

    /// <summary>
    /// One entry per "printer NAME ..." line of lpstat -p; a disabled queue is offline.
    /// </summary>
    public List<PrinterInfo> GetPrinters()
    {
        string defaultLine = Run("lpstat", ["-d"]).Output.Trim();
        const string defaultPrefix = "system default destination: ";
        string defaultName = defaultLine.StartsWith(defaultPrefix) ? defaultLine[defaultPrefix.Length..] : string.Empty;

        var printers = new List<PrinterInfo>();
        foreach (string line in Run("lpstat", ["-p"]).Output.Split('\n'))
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 3 || words[0] != "printer")
                continue;

            Match model = Regex.Match(Run("lpoptions", ["-p", words[1]]).Output, @"printer-make-and-model=(?:'([^']*)'|(\S*))");
            printers.Add(new PrinterInfo
            {
                Name = words[1],
                IsDefault = words[1] == defaultName,
                IsOnline = words[2] != "disabled",
                Driver = model.Groups[1].Value + model.Groups[2].Value,
            });
        }
        return printers;
    }

    /// <summary>
    /// Thermal58 paper gives 58 mm receipts, any other size 80 mm. Raw content is base64 of
    /// ESC/POS bytes and is sent unchanged.
    /// </summary>
    public PrintResultModel Print(PrintRequestModel request)
    {
        int widthMm = request.PageSize == "Thermal58" ? 58 : 80;
        byte[] data;
        switch (request.ContentType)
        {
            case "text":
                data = _rasterizer.RasterizeTextToEscPos(request.Content, widthMm);
                break;
            case "html":
                data = _rasterizer.ConvertHtmlToEscPos(request.Content, widthMm);
                break;
            case "raw":
                try
                {
                    data = Convert.FromBase64String(request.Content);
                }
                catch (FormatException)
                {
                    return new PrintResultModel { Message = "Raw content is not valid base64." };
                }
                break;
            default:
                return new PrintResultModel { Message = $"Unknown content type '{request.ContentType}'." };
        }
        return Send(data, request.PrinterName, request.Copies, request.DocumentId);
    }

    public PrintResultModel OpenCashDrawer(string printerName, int pin)
    {
        return Send(EscPosBuilder.GetCashDrawerKickBytes(pin), printerName, 1, string.Empty);
    }

    /// <summary>
    /// An empty printer name prints on CUPS's default printer. The message is what lp said.
    /// </summary>
    private static PrintResultModel Send(byte[] data, string printerName, int copies, string title)
    {
        var args = new List<string> { "-o", "raw", "-n", copies.ToString() };
        if (!string.IsNullOrEmpty(printerName))
            args.AddRange(["-d", printerName]);
        if (!string.IsNullOrEmpty(title))
            args.AddRange(["-t", title]);

        var (exitCode, output) = Run("lp", args, data);
        return new PrintResultModel { Success = exitCode == 0, Message = output.Trim() };
    }

    /// <summary>
    /// Runs a CUPS client in the C locale, so its output is the English that the parsing expects.
    /// </summary>
    private static (int ExitCode, string Output) Run(string command, IEnumerable<string> args, byte[]? input = null)
    {
        var startInfo = new ProcessStartInfo(command, args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        startInfo.Environment["LC_ALL"] = "C";

        using var process = Process.Start(startInfo)!;
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        try
        {
            if (input != null)
                process.StandardInput.BaseStream.Write(input);
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // lp may refuse the job and exit before reading it; its exit code and message say why.
        }
        process.WaitForExit();
        return (process.ExitCode, output.Result + error.Result);
    }
}
