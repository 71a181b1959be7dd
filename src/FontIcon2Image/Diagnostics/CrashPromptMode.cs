namespace BravoTra.Diagnostics;

/// <summary>
/// The mode of a crash / pending-crash prompt.
/// </summary>
public enum CrashPromptMode
{
    /// <summary>A crash dialog.</summary>
    Crash,

    /// <summary>A pending-crash dialog.</summary>
    Pending,

    /// <summary>A dialog that offers to send logs.</summary>
    SendLogs,

    /// <summary>A crash dialog for a crash that was already sent.</summary>
    CrashAlreadySent,
}
