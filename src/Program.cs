/*
 * Serves the machine's printers over HTTP: GET /printers lists them, POST /print sends one job,
 * POST /drawer pulses a cash drawer. PrinterService and its rasterizer are singletons.
 */
using ServiceAgent.Helpers;
using ServiceAgent.Models;
using ServiceAgent.Services;

var builder = WebApplication.CreateBuilder(args);

// Every HTTPS endpoint serves the stored localhost certificate; the first start creates it.
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(
    https => https.ServerCertificate = CertificateHelper.GetOrCreateLocalhostCertificate()));
builder.Services.AddSingleton<IThermalRasterizer, ThermalRasterizer>();
builder.Services.AddSingleton<PrinterService>();

var app = builder.Build();

app.MapGet("/printers", (PrinterService printers) => printers.GetPrinters());
app.MapPost("/print", (PrintRequestModel request, PrinterService printers) => printers.Print(request));
// With no printer query value the name is empty, so lp gets no -d and CUPS's default printer opens
// the drawer. Pin falls back to 2.
app.MapPost("/drawer", (PrinterService printers, string? printer, int? pin) =>
    printers.OpenCashDrawer(printer ?? string.Empty, pin ?? 2));

app.Run();
