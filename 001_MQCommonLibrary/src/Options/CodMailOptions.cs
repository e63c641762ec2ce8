// ReSharper disable InconsistentNaming

namespace MQCommonLibrary.Options;

/// <summary>
/// SMTP settings whose string fields default to empty, never null, while SMTPPort and both enum
/// fields start at their zero default.
/// </summary>
public record CodMailOptions
{
    public string SMTPHost { get; set; } = string.Empty;
    public int SMTPPort { get; set; }
    public string SMTPLogin { get; set; } = string.Empty;
    public string SMTPPass { get; set; } = string.Empty;
    public SMTPAuth SMTPAuth { get; set; }
    public SMTPUseTLS SMTPUseTLS { get; set; }
    public string SMTPEmail { get; set; } = string.Empty;
}
