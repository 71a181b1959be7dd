/*
 * Runs licence activation, crash reports and log sending against a local VendorServer on a free
 * port. For the length of each test, the two endpoint environment variables point at that server.
 * Dispose stops the server, clears the Ask prompt and restores both variables. That shared process
 * state is why these tests run one at a time in the Diagnostics collection. The server writes what
 * it receives into the temporary reports folder, and the tests read that folder to see what
 * arrived.
 */
using System.Net;
using System.Net.Sockets;
using BravoTra.Diagnostics;
using FontIcon2Image.Licensing;
using FontIcon2Image.Services;
using Stubs;

namespace FontIcon2Image.Tests;

/// <summary>AppLog, CrashReporter and the environment are shared by the whole process.</summary>
[CollectionDefinition("Diagnostics", DisableParallelization = true)]
public class DiagnosticsCollection
{
    /// <summary>One log folder for the whole run: AppLog keeps writing to the file it picked first.</summary>
    public static string LogFolder { get; } = Directory.CreateTempSubdirectory().FullName;
}

/// <summary>Activation and reports, sent to the stand-in for the vendor's servers.</summary>
[Collection("Diagnostics")]
public sealed class LicenceAndCrashReportTests : IDisposable
{
    /// <summary>
    /// This is the prompt answer the tests return when they want the logs or report sent.
    /// </summary>
    private static readonly CrashAnswer Send = new(true, "note", "", false);

    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The values from before the test are kept so Dispose can put them back, including null when a
    /// variable was unset.
    /// </summary>
    private readonly string? _crash = Environment.GetEnvironmentVariable("CALVINIX_CRASH_ENDPOINT");
    private readonly string? _licence = Environment.GetEnvironmentVariable("CALVINIX_LICENCE_ENDPOINT");
    private readonly HttpListener _server;

    public LicenceAndCrashReportTests()
    {
        AppLog.Init(DiagnosticsCollection.LogFolder);
        var port = FreePort();
        _server = VendorServer.Start(port, Reports);
        Environment.SetEnvironmentVariable("CALVINIX_CRASH_ENDPOINT", $"http://127.0.0.1:{port}/crash/");
        Environment.SetEnvironmentVariable("CALVINIX_LICENCE_ENDPOINT", $"http://127.0.0.1:{port}/licence/");
    }

    private string Reports => Path.Combine(_folder, "reports");

    public void Dispose()
    {
        _server.Stop();
        CrashReporter.Ask = null;
        Environment.SetEnvironmentVariable("CALVINIX_CRASH_ENDPOINT", _crash);
        Environment.SetEnvironmentVariable("CALVINIX_LICENCE_ENDPOINT", _licence);
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free loopback port, which is then released. Tests also
    /// use a fresh one as an address where nothing answers.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task ActivationRefusedLeavesTheProgramUnlicensed()
    {
        var result = await LicenceState.ActivateAsync("ABCD-EFGH-1234");

        // The server's refusal text comes back unchanged as the result's message.
        Assert.Equal(new ActivationResult(false, VendorServer.Refusal), result);
        Assert.False(LicenceState.IsLicensed);
    }

    [Fact]
    public async Task SavedLicenceUnlocksNothingUntilTheServerSaysYes()
    {
        var saved = Path.Combine(AppPaths.DataFolder, "licence.json");
        Directory.CreateDirectory(AppPaths.DataFolder);
        File.WriteAllText(saved, """{"Key":"MADE-UP"}""");
        // The server address is kept so it can be restored after the check-in that finds nobody.
        var licence = Environment.GetEnvironmentVariable("CALVINIX_LICENCE_ENDPOINT");

        // Starting with a saved key that the server hasn't confirmed leaves the program
        // unlicensed.
        LicenceState.Start([]);
        Assert.False(LicenceState.IsLicensed);

        // Nothing answers: this run stays free, and the key waits for the next start.
        Environment.SetEnvironmentVariable("CALVINIX_LICENCE_ENDPOINT", $"http://127.0.0.1:{FreePort()}/licence/");
        await LicenceState.CheckInAsync();
        Assert.False(LicenceState.IsLicensed);
        Assert.True(File.Exists(saved));

        Environment.SetEnvironmentVariable("CALVINIX_LICENCE_ENDPOINT", licence);
        // With the server back, the made-up key is turned down, and the saved file is deleted
        // along with it.
        await LicenceState.CheckInAsync();
        Assert.False(LicenceState.IsLicensed);
        Assert.False(File.Exists(saved));
    }

    [Fact]
    public async Task BlankKeyIsRefusedWithoutAsking()
    {
        // A key made only of spaces fails with a message that differs from the server's refusal,
        // which shows the server was never asked.
        var result = await LicenceState.ActivateAsync("   ");

        Assert.False(result.Ok);
        Assert.NotEqual(VendorServer.Refusal, result.Message);
    }

    [Fact]
    public async Task SentLogsGetTheServersId()
    {
        CrashReporter.Ask = _ => Send;

        // The pair is the outcome and the id the server assigned; the first report gets 1 and is
        // stored as report-1.json.
        Assert.Equal((SendLogsOutcome.Sent, 1), await CrashReporter.SendLogsAsync());
        Assert.True(File.Exists(Path.Combine(Reports, "report-1.json")));
    }

    [Fact]
    public async Task LogsFailWhenNothingAnswers()
    {
        CrashReporter.Ask = _ => Send;
        Environment.SetEnvironmentVariable("CALVINIX_CRASH_ENDPOINT", $"http://127.0.0.1:{FreePort()}/crash/");

        Assert.Equal((SendLogsOutcome.Failed, 0), await CrashReporter.SendLogsAsync());
    }

    [Fact]
    public async Task DismissedPromptSendsNoLogs()
    {
        CrashReporter.Ask = _ => null;

        Assert.Equal((SendLogsOutcome.Canceled, 0), await CrashReporter.SendLogsAsync());
        // A dismissed prompt leaves nothing in the folder the server writes reports to.
        Assert.Empty(Directory.GetFiles(Reports));
    }

    [Fact]
    public async Task CrashWaitsAndIsSentAtTheNextStart()
    {
        var asked = new List<CrashPromptMode>();
        // With AutoSend cleared, the answer from Ask decides what happens to the crash.
        CrashReporter.AutoSend = null;
        // Closing the crash dialog without choosing keeps the report for the next start.
        CrashReporter.Ask = p => { asked.Add(p.Mode); return p.Mode == CrashPromptMode.Pending ? Send : null; };

        // Fatal asks in Crash mode, and the null answer leaves exactly one file in the Pending
        // folder under AppLog.BaseFolder.
        CrashReporter.Fatal(new InvalidOperationException("boom"), "test");
        var pending = Path.Combine(AppLog.BaseFolder, "Pending");
        Assert.Single(Directory.GetFiles(pending));

        // At the next start the report is offered again in Pending mode; the answer Send delivers
        // it and empties the folder.
        await CrashReporter.SendPendingAsync();

        Assert.Equal([CrashPromptMode.Crash, CrashPromptMode.Pending], asked);
        Assert.Empty(Directory.GetFiles(pending));
        Assert.Contains("boom", File.ReadAllText(Path.Combine(Reports, "report-1.json")));
    }
}
