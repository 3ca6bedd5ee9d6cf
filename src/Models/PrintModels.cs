/*
 * Plain data classes for print requests, print results and printer listings, with initializers so
 * string and dictionary properties start non-null.
 */
namespace ServiceAgent.Models;

public class PrintRequestModel
{
    public string DocumentId { get; set; } = string.Empty;
    public string PrinterName { get; set; } = string.Empty;
    public string ContentType { get; set; } = "raw";
    public string Content { get; set; } = string.Empty;
    public int Copies { get; set; } = 1;
    public string PageSize { get; set; } = "Thermal80";
    public string Orientation { get; set; } = "Portrait";
    public string PrinterTray { get; set; } = string.Empty;
    public Dictionary<string, string> Options { get; set; } = new();
}

public class PrintResultModel
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// A new JobId GUID and a UTC timestamp are generated for each instance at construction unless
    /// overwritten.
    /// </summary>
    public string JobId { get; set; } = Guid.NewGuid().ToString();
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

public class PrinterInfo
{
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsOnline { get; set; } = true;
    public string Driver { get; set; } = string.Empty;
}
