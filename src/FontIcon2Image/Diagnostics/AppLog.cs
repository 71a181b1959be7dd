using System.IO;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

namespace BravoTra.Diagnostics;

/// <summary>
/// Step-by-step history of the little things an app does - name, folder, where you came from, support mail trail - so a 5am reader can follow it.
/// Call Init once at start and log at logical milestones.
/// </summary>
public static class AppLog
{
    // each one should not be too large
    const long MostFileBytes = 5000000;

    // Most log files we keep - Oldest get removed at each start
    const int KeepFiles = 10;
    const int KeepLines = 300;
    const int MostTailChars = 150000;

    static readonly object Gate = new();
    static readonly Queue<String> Recent = new();

    /// <summary>The base folder (LocalApplicationData/AppName) - Logfiles are SubFolder 'Logs'.</summary>
    public static string BaseFolder { get; private set; } = "";

    /// <summary>Where the log files live - Log folder.</summary>
    public static string Folder { get; private set; } = "";

    static String? _file;

    /// <summary>
    /// Point the log at <LocalApplicationData>/<appFolderName>/Logs and clean out all but the newest
    /// log files. Call once at the start of your app's OnStartup.
    /// </summary>
    public static void Init(String appFolderName)
    {
        BaseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appFolderName);
        Folder = Path.Combine(BaseFolder, "Logs");
        try
        {
            Directory.CreateDirectory(Folder);
                // Keep the 10 newest by write time. Deletes fail one at a time, so a locked file
                // doesn't stop the rest.
                foreach (var old in new DirectoryInfo(Folder).GetFiles("log-*.txt")
                .OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeepFiles)) { try { old.Delete(); } catch (Exception) {} }
        }
        catch (Exception) { }
    }

    public static void Info(String message) => Write("INFO", message, null);
    public static void Warn(String message, Exception? ex = null) => Write("WARN", message, ex);
    public static void Error(String message, Exception? ex = null) => Write("ERROR", message, ex);

    /// <summary>
    /// Enough recent log lines to paste into a support note (crash details, log send-off). Read from
    /// the files, not just this run, so it still covers things logged in an earlier run.
    /// </summary>
    public static String Tail()
    {
        lock (Gate)
        {
            try
            {
                if (Folder.Length > 0 && Directory.Exists(Folder))
                {
                    var files = new DirectoryInfo(Folder).GetFiles("log-*.txt")
                        .OrderBy(f => f.LastWriteTimeUtc).TakeLast(3);
                    var lines = new Queue<String>();
                    foreach (var f in files)
                    {
                        // Share Write and Delete so the read still opens while another process
                        // appends to or removes the file.
                        using (FileStream fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                        using (var reader = new StreamReader(fs, System.Text.Encoding.UTF8))
                        {
                            String? line;
                            // Keep only the newest 300 lines across the three files, whatever
                            // their sizes.
                            while ((line = reader.ReadLine()) != null) { lines.Enqueue(line); if (lines.Count > KeepLines) lines.Dequeue(); }
                        }
                    }
                    if (lines.Count > 0)
                    {
                        var text = String.Join(Environment.NewLine, lines);
                        // Cut from the front so the newest 150,000 characters survive.
                        return text.Length <= MostTailChars ? text : text.Substring(text.Length - MostTailChars);
                    }
                }
            }
            catch (Exception) { }
            // Fall back to this run's memory when Init was skipped, no files exist or reading
            // failed.
            return String.Join(Environment.NewLine, Recent);
        }
    }

    static void Write(String level, String message, Exception? ex)
    {
        // Logging must never throw into the caller.
        try
        {
            var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] ({Environment.CurrentManagedThreadId}) {message}";
            if (ex != null) text += Environment.NewLine + ex;
            // Same lock as Tail, because Recent is a plain Queue and appends must not interleave.
            lock (Gate)
            {
                // Queue each line separately so an exception's stack trace counts per line toward
                // the 300.
                foreach (var line in text.Split('\n')) { Recent.Enqueue(line.TrimEnd('\r')); if (Recent.Count > KeepLines) Recent.Dequeue(); }
                if (Folder.Length == 0) return; // Init not called; keep in memory only
                File.AppendAllText(CurrentFile(), text + Environment.NewLine, System.Text.Encoding.UTF8);
            }
        }
        catch (Exception) { }
    }

    static String CurrentFile()
    {
        var stamp = $"log-{DateTime.Now:yyyyMMdd}";
        // Reuse the cached file only while its name still carries today's stamp and it is under
        // the size cap. A "-2" part still starts with the stamp, so it is kept too.
        if (_file != null && Path.GetFileName(_file).StartsWith(stamp) && (!File.Exists(_file) || new FileInfo(_file).Length < MostFileBytes))
            return _file;
        // Take the first part with room. For example, if part 1 has reached 5,000,000 bytes, the
        // next write goes to "-2.txt".
        for (int part = 1; ; part++)
        {
            var path = Path.Combine(Folder, part == 1 ? stamp + ".txt" : $"{stamp}-{part}.txt");
            if (!File.Exists(path) || new FileInfo(path).Length < MostFileBytes) return _file = path;
        }
    }
}
