/*
 * Runs the whole app in process through WebApplicationFactory and drives its HTTP endpoints. Each
 * print test compares what reached the printer's file in the temp directory with bytes its own
 * rasterizer produces directly. The class fixture shares one host across all tests. xUnit runs the
 * tests of one class one after another, so the growth of one file can be measured per job.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using ServiceAgent.Helpers;
using ServiceAgent.Models;
using ServiceAgent.Services;

namespace ServiceAgent.Tests;

/// <summary>
/// The program as it joins itself, printing on the stand-in queues of stubs/thermal-printer.sh and
/// reading what reached the stand-in's files. One class, so these run one at a time.
/// </summary>
public class ServiceTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly HttpClient _client;
    /// <summary>
    /// This is a separate instance of the same type the app registers, used only to compute the
    /// expected bytes.
    /// </summary>
    private readonly IThermalRasterizer _rasterizer = new ThermalRasterizer();

    public ServiceTests(WebApplicationFactory<Program> factory)
    {
        _client = factory.CreateClient();
    }

    private async Task<PrintResultModel> Post(string url, object? body)
    {
        HttpResponseMessage response = await _client.PostAsJsonAsync(url, body);
        // Every post, failed or not, must answer with a PrintResultModel body.
        return (await response.Content.ReadFromJsonAsync<PrintResultModel>())!;
    }

    /// <summary>
    /// Posts a job that must succeed, then waits, bounded, for length bytes to reach the printer's
    /// file and returns all that the job added there.
    /// </summary>
    private async Task<byte[]> PrintAndRead(string url, object? body, string printer, int length)
    {
        string path = Path.Combine(Path.GetTempPath(), printer + ".bin");
        long Length() => File.Exists(path) ? new FileInfo(path).Length : 0;
        // The length is taken before posting, so only bytes this job appends are returned. A
        // missing file counts as 0.
        long before = Length();
        PrintResultModel result = await Post(url, body);
        Assert.True(result.Success, result.Message);
        // The bytes can reach the file after the HTTP response, so this polls for at most 200 ×
        // 100 ms = 20 s. On timeout it reads whatever arrived, and the caller's comparison then
        // fails.
        for (int i = 0; i < 200 && Length() < before + length; i++)
            await Task.Delay(100);
        // Everything after the old length is returned, which can be more than length if more
        // arrived.
        return File.ReadAllBytes(path)[(int)before..];
    }

    [Fact]
    public async Task PrintersListsTheStandInQueues()
    {
        List<PrinterInfo> printers = (await _client.GetFromJsonAsync<List<PrinterInfo>>("/printers"))!;

        PrinterInfo thermal80 = Assert.Single(printers, p => p.Name == "Thermal80");
        // IsDefault comes from lpstat -d and Driver from the quoted printer-make-and-model in
        // lpoptions.
        Assert.True(thermal80.IsDefault);
        Assert.True(thermal80.IsOnline);
        Assert.Equal("Local Raw Printer", thermal80.Driver);
        Assert.False(Assert.Single(printers, p => p.Name == "Thermal58").IsDefault);
    }

    [Fact]
    public async Task TextReceiptIsPrintedAtItsPaperWidthForEachCopy()
    {
        var request = new PrintRequestModel
        {
            DocumentId = "receipt-1", PrinterName = "Thermal58", ContentType = "text",
            Content = "Total 4.20\n---", PageSize = "Thermal58", Copies = 2,
        };
        byte[] receipt = _rasterizer.RasterizeTextToEscPos(request.Content, 58);

        // Copies = 2 becomes lp -n 2, so the file gains the 58 mm stream twice, back to back.
        Assert.Equal(receipt.Concat(receipt), await PrintAndRead("/print", request, "Thermal58", receipt.Length * 2));
    }

    [Fact]
    public async Task HtmlAndRawJobsDeliverTheirBytes()
    {
        byte[] html = _rasterizer.ConvertHtmlToEscPos("<p>Hi</p>");
        // With no PageSize the width is 80 mm, matching ConvertHtmlToEscPos's default.
        var htmlRequest = new PrintRequestModel { PrinterName = "Thermal80", ContentType = "html", Content = "<p>Hi</p>" };
        Assert.Equal(html, await PrintAndRead("/print", htmlRequest, "Thermal80", html.Length));

        byte[] raw = { 0x1B, 0x40, (byte)'h', (byte)'i', 0x0A };
        // Only Content is set. The test relies on the model's defaults choosing raw content and,
        // with an empty printer name, the CUPS default Thermal80.
        var rawRequest = new PrintRequestModel { Content = Convert.ToBase64String(raw) };
        Assert.Equal(raw, await PrintAndRead("/print", rawRequest, "Thermal80", raw.Length));
    }

    [Fact]
    public async Task DrawerKickGoesToTheDefaultPrinter()
    {
        byte[] kick = EscPosBuilder.GetCashDrawerKickBytes(5);

        // There is no body and no printer value, so the kick for pin 5 goes to the default queue.
        Assert.Equal(kick, await PrintAndRead("/drawer?pin=5", null, "Thermal80", kick.Length));
    }

    /// <summary>
    /// The first message comes from lp's own output. The other two come from Print before lp is
    /// run.
    /// </summary>
    [Theory]
    [InlineData("NoSuchPrinter", "text", "Hello", "does not exist")]
    [InlineData("Thermal80", "pdf", "Hello", "content type")]
    [InlineData("Thermal80", "raw", "not base64!", "base64")]
    public async Task RefusedJobsSaySo(string printer, string contentType, string content, string message)
    {
        PrintResultModel result = await Post("/print",
            new PrintRequestModel { PrinterName = printer, ContentType = contentType, Content = content });

        Assert.False(result.Success);
        Assert.Contains(message, result.Message);
    }

    [Fact]
    public void CertificateIsStoredOnceAndReused()
    {
        var first = CertificateHelper.GetOrCreateLocalhostCertificate();
        var second = CertificateHelper.GetOrCreateLocalhostCertificate();

        // Equal thumbprints show that the second call reused the stored certificate instead of
        // making another.
        Assert.Equal(first.Thumbprint, second.Thumbprint);
        Assert.Equal("CN=localhost", second.Subject);
        Assert.True(second.HasPrivateKey);
    }
}
