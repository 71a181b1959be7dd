namespace BravoTra.Diagnostics;

/// <summary>
/// One report as it is saved while waiting and sent: a crash, a handled error, or logs sent to support.
/// </summary>
public sealed class CrashReport
{
    public string Product { get; set; } = "";
    public string Version { get; set; } = "";
    public string Platform { get; set; } = "";

    /// <summary>"crash", "error" or "report".</summary>
    public string Kind { get; set; } = "";

    public string OccurredAt { get; set; } = "";
    public string Os { get; set; } = "";
    public string Runtime { get; set; } = "";
    public string InstallId { get; set; } = "";
    public string ExceptionType { get; set; } = "";
    public string Message { get; set; } = "";
    public string Stack { get; set; } = "";
    public string Log { get; set; } = "";
    public string UserNote { get; set; } = "";
    public string Contact { get; set; } = "";
}
