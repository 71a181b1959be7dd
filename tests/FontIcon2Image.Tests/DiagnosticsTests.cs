/*
 * Checks that a crash report removes the user's profile folder, user name and machine name from
 * its message, stack and log, and that AppLog.Tail puts earlier log files ahead of the current
 * one. Before each test, the constructor points AppLog at the one log folder shared by the whole
 * run.
 */
using BravoTra.Diagnostics;

namespace FontIcon2Image.Tests;

/// <summary>The crash report and the log it carries. AppLog is static, so these share one collection.</summary>
[Collection("Diagnostics")]
public class DiagnosticsTests
{
    /// <summary>
    /// xUnit makes a new instance for each fact, so Init runs before every test, and both classes
    /// in the collection pass the same folder.
    /// </summary>
    public DiagnosticsTests() => AppLog.Init(DiagnosticsCollection.LogFolder);

    [Fact]
    public void ReportLeavesOutTheProfileFolderUserAndMachine()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The user and machine names sit in the middle of the text, so the checks below show they
        // are replaced wherever they appear.
        var who = $"{home}/Pictures/cat.png, {Environment.UserName} on {Environment.MachineName}";
        AppLog.Info("Opened " + who);

        var report = CrashReporter.Build(new IOException("Couldn't read " + who), "crash");
        var preview = CrashReporter.Preview(report);

        Assert.Equal("crash", report.Kind);
        Assert.Equal(typeof(IOException).FullName, report.ExceptionType);
        // The expected replacements are %USERPROFILE% for the profile folder and <user> for the
        // user name.
        Assert.Contains("%USERPROFILE%/Pictures/cat.png, <user>", report.Message);
        Assert.Contains("%USERPROFILE%/Pictures/cat.png, <user>", report.Log);
        Assert.Contains(report.Stack, preview);
        Assert.Contains(report.Log, preview);
        foreach (var text in new[] { report.Message, report.Stack, report.Log, preview })
        {
            Assert.DoesNotContain(home, text);
            // The name is wrapped in spaces, as it was placed above, so a short user name that
            // occurs inside other words can't fail the check.
            Assert.DoesNotContain($" {Environment.UserName} ", text);
            // Machine names under three characters go unchecked, so a very short name that matches
            // ordinary text can't fail the test.
            if (Environment.MachineName.Length >= 3)
                Assert.DoesNotContain(Environment.MachineName, text, StringComparison.OrdinalIgnoreCase);
        }
    }

    [Fact]
    public void TailReadsEarlierFilesFirstAndTheNewestLast()
    {
        var logs = AppLog.Folder;
        var older = Path.Combine(logs, "log-20200101.txt");
        var newer = Path.Combine(logs, "log-20200102.txt");
        File.WriteAllText(older, "first run\n");
        File.WriteAllText(newer, "second run\n");
        // The older file gets the earlier write time, so its name and its time give the same
        // order.
        File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddDays(-2));
        File.SetLastWriteTimeUtc(newer, DateTime.UtcNow.AddDays(-1));
        AppLog.Info("this run");

        var lines = AppLog.Tail().Split(Environment.NewLine);

        Assert.Equal("first run", lines[0]);
        Assert.Equal("second run", lines[1]);
        // The last line only has to end with the text, which leaves room for whatever AppLog
        // writes before each entry.
        Assert.EndsWith("this run", lines[^1]);
    }
}
