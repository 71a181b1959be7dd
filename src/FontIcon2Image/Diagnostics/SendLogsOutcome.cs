namespace BravoTra.Diagnostics;

/// <summary>
/// The outcome of sending logs.
/// </summary>
public enum SendLogsOutcome
{
    /// <summary>Dismissed without sending.</summary>
    Canceled,

    /// <summary>The logs were sent.</summary>
    Sent,

    /// <summary>Sending didn't succeed.</summary>
    Failed,
}
