using System;
using System.IO;

namespace FontIcon2Image.Services;

/// <summary>Where the app keeps the files that are its own: settings and the log. The
/// installed lives under Program Files, which a normal user can't write to, and what we write
/// is per user anyway, so under LocalApplicationData.</summary>
/// <remarks>
/// A portable copy can ask to keep those files beside itself instead, so the folder can be
/// carried around on a stick: pass <c>--data-folder</c>. Nothing
/// of the user's own (exported icons, their images) is kept there; only these two.
/// </remarks>
public static class AppPaths
{
    /// <summary>
    /// Read once, when the type is first used, and fixed for the rest of the run.
    /// </summary>
    private static readonly string? Custom = CommandLineFolder();

    public static bool IsCustom => Custom != null;

    private static string? CommandLineFolder()
    {
        // GetCommandLineArgs rather than the arguments handed to Main, so this works from
        // anywhere the app might be started and each caller can ask the same way.
        var args = Environment.GetCommandLineArgs();
        var i = Array.IndexOf(args, "--data-folder");
        // The flag must match exactly, case included. If the flag comes last with no folder after
        // it, the default is used. A relative folder is resolved against the current directory.
        return i >= 0 && i + 1 < args.Length ? Path.GetFullPath(args[i + 1]) : null;
    }

    public static string DataFolder { get; } =
        Custom ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FontIcon2Image");
}
