using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BravoTra.Diagnostics
{
    /// <summary>
    /// Turns a crash into something useful instead of a message about an exception.
    ///
    /// The moment a crash is caught (on the UI thread or on a background thread) this
    /// saves the whole picture to disk and asks if it can be sent.
    /// The next start sends it if they agreed, and asks about it if they did not. The
    /// prompt only appears when there is a crash, so a perfectly working app never
    /// shows it.
    ///
    /// What is in a report: the exception, its stack, which version, the OS and runtime,
    /// and the tail of the log that is already kept anyway, which is where the lead-up
    /// to the crash is written down. The user's profile folder, user name and machine
    /// name are scrubbed out of it.
    /// </summary>
    public static class CrashReporter
    {
        const string DefaultEndpoint = "https://crash-reports.example/api/crash/";
        const int KeepPending = 5;

        /// <summary>
        /// The thing that shows the prompt. May return null: do nothing.
        /// </summary>
        public static Func<CrashPrompt, CrashAnswer?>? Ask { get; set; }

        /// <summary>
        /// Put in-memory state somewhere safe before a crash dialog that may be closed
        /// without answering.
        /// </summary>
        public static Action? BeforeClose { get; set; }

        /// <summary>
        /// Where reports go. CALVINIX_CRASH_ENDPOINT overrides it for testing and never needs
        /// setting in real use.
        /// </summary>
        public static string Endpoint =>
            Environment.GetEnvironmentVariable("CALVINIX_CRASH_ENDPOINT") is { Length: > 0 } s ? s : DefaultEndpoint;

        public static string Product { get; private set; } = "";
        public static string AppName { get; private set; } = "";
        public static string Platform { get; private set; } = "";
        public static string Version { get; private set; } = "";

        /// <summary>Send reports without asking.</summary>
        public static bool? AutoSend
        {
            get => _settings.AutoSend;
            set
            {
                _settings.AutoSend = value;
                SaveSettings();
            }
        }

        static string PendingFolder => Path.Combine(AppLog.BaseFolder, "Pending");
        static string SettingsFile => Path.Combine(AppLog.BaseFolder, "error-reporting.json");

        static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };

        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>Call once at startup, before any UI is shown.</summary>
        public static void Start(string product, string appName, string platform)
        {
            Product = product;
            AppName = appName;
            Platform = platform;
            Version = ReadVersion();
            LoadSettings();
            AppLog.Info($"{appName} {Version} starting on {OsText()}, {RuntimeInformation.FrameworkDescription}");

            // Under the debugger the exception is meant to reach the IDE.
            if (Debugger.IsAttached) return;

            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Fatal(e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()),
                      "background thread", canAsk: false);

            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                AppLog.Error("Unobserved task error", e.Exception);
                e.SetObserved();
            };

            if (Environment.GetEnvironmentVariable("CALVINIX_TEST_CRASH") == "1" ||
                Environment.GetCommandLineArgs().Contains("--test-crash"))
                AppLog.Warn("Test crash requested: the first UI action will throw (ThrowTestCrash).");
        }

        /// <summary>
        /// CALVINIX_TEST_CRASH=1 or --test-crash: the next UI action throws, so the whole
        /// crash path (save, prompt, send) can be tried.
        /// </summary>
        public static bool TestCrashRequested =>
            Environment.GetEnvironmentVariable("CALVINIX_TEST_CRASH") == "1" ||
            Environment.GetCommandLineArgs().Contains("--test-crash");

        /// <summary>Throws the test crash.</summary>
        public static void ThrowTestCrash() =>
            throw new InvalidOperationException("Test crash (--test-crash), not a real problem.");

        /// <summary>
        /// The app caught an exception and is about to lose its place. Write the report
        /// first, then ask.
        /// </summary>
        public static void Fatal(Exception ex, string where, bool canAsk = true)
        {
            AppLog.Error("Unhandled error (" + where + ")", ex);
            if (Interlocked.Exchange(ref _crashing, 1) == 1) return;

            try
            {
                var report = Build(ex, "crash");
                var pending = SavePending(report);

                try { BeforeClose?.Invoke(); }
                catch (Exception e) { AppLog.Error("Saving before closing failed", e); }

                if (!canAsk) return;

                if (AutoSend == true && SendNow(report, pending))
                {
                    Ask?.Invoke(new CrashPrompt(CrashPromptMode.CrashAlreadySent, AppName, Preview(report), true));
                    return;
                }

                var answer = Ask?.Invoke(new CrashPrompt(CrashPromptMode.Crash, AppName, Preview(report), AutoSend == true));
                Apply(answer, report, pending);
            }
            catch (Exception e)
            {
                // Never let the reporter itself take the app down.
                AppLog.Error("Crash reporting failed", e);
            }
        }

        static int _crashing;

        // An exception the app caught and recovered from. These are sent quietly if
        // the person agreed, because knowing they happen is how they get found.
        // Capped so one repeating mistake cannot fill the inbox.
        static readonly HashSet<string> HandledSent = new();

        public static void Handled(Exception ex, string what)
        {
            AppLog.Error(what, ex);
            if (AutoSend != true || Debugger.IsAttached) return;

            var key = what + "|" + ex.GetType().FullName + "|" + ex.TargetSite;
            lock (HandledSent)
            {
                if (HandledSent.Count >= 5 || !HandledSent.Add(key)) return;
            }

            var report = Build(ex, "error");
            Task.Run(async () => { try { await SendAsync(report).ConfigureAwait(false); } catch { } });
        }

        /// <summary>
        /// At startup: send what wanted sending the last time, and ask about what was
        /// held back. If one cannot get through, the rest wait until the next start.
        /// </summary>
        public static async Task SendPendingAsync()
        {
            try
            {
                if (!Directory.Exists(PendingFolder)) return;
                var files = new DirectoryInfo(PendingFolder).GetFiles("*.json").OrderByDescending(f => f.Name).ToList();
                foreach (var f in files.Skip(KeepPending)) TryDelete(f.FullName);

                foreach (var file in files.Take(KeepPending))
                {
                    CrashReport? report;
                    try { report = JsonSerializer.Deserialize<CrashReport>(File.ReadAllText(file.FullName), Json); }
                    catch { TryDelete(file.FullName); continue; }
                    if (report is null) { TryDelete(file.FullName); continue; }

                    if (AutoSend != true)
                    {
                        var answer = Ask?.Invoke(new CrashPrompt(CrashPromptMode.Pending, AppName, Preview(report), false));
                        if (answer is null) return;
                        if (answer.AlwaysSend) AutoSend = true;
                        if (!answer.Send) { AutoSend ??= false; TryDelete(file.FullName); continue; }
                        report.UserNote = answer.Note; report.Contact = answer.Contact;
                    }

                    var result = await SendAsync(report);
                    if (result.Done) TryDelete(file.FullName); // Delivered, or finally rejected.
                    else return; // Could not get through: leave them in order for next time.
                }
            }
            catch (Exception ex) { AppLog.Error("Sending pending reports failed", ex); }
        }

        /// <summary>Always asks first, whatever the setting is.</summary>
        public static async Task<(SendLogsOutcome, int id)> SendLogsAsync()
        {
            var report = Build(null, "report");
            var answer = Ask?.Invoke(new CrashPrompt(CrashPromptMode.SendLogs, AppName, Preview(report), AutoSend == true));
            if (answer is null || !answer.Send) return (SendLogsOutcome.Canceled, 0);

            report.UserNote = answer.Note;
            report.Contact = answer.Contact;
            var result = await SendAsync(report);
            return result.Id is int id ? (SendLogsOutcome.Sent, id) : (SendLogsOutcome.Failed, 0);
        }

        public static CrashReport Build(Exception? ex, string kind)
        {
            var report = new CrashReport
            {
                Product = Product,
                Version = Version,
                Platform = Platform,
                Kind = kind,
                OccurredAt = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                Os = OsText(),
                Runtime = RuntimeInformation.FrameworkDescription,
                InstallId = _settings.InstallId,
                ExceptionType = ex?.GetType().FullName ?? "",
                Message = ex?.Message ?? "",
                // ToString includes the frames of every inner exception.
                Stack = ex?.ToString() ?? "",
                Log = AppLog.Tail()
            };
            report.Message = Scrub(report.Message);
            report.Stack = Scrub(report.Stack);
            report.Log = Scrub(report.Log);
            return report;
        }

        /// <summary>
        /// The same picture as the report, shown to the person before they decide. The
        /// one shown is the one sent.
        /// </summary>
        public static string Preview(CrashReport r) =>
            $"{r.Product} {r.Version} ({r.Platform}) on {r.Os}, {r.Runtime}{Environment.NewLine}" +
            $"Install id: {r.InstallId} (random, not linked to you){Environment.NewLine}{Environment.NewLine}" +
            (r.Stack.Length > 0 ? r.Stack + Environment.NewLine + Environment.NewLine : "") +
            "Recent log:" + Environment.NewLine + r.Log;

        /// <summary>Strip what identifies a machine: the profile folder in paths, the user name and the machine name.</summary>
        public static string Scrub(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (home.Length > 3)
            {
                text = text.Replace(home, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
                text = text.Replace(home.Replace('\\', '/'), "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
            }
            foreach (var name in new[] { Environment.UserName, Environment.MachineName })
            {
                if (name.Length < 3) continue;
                text = Regex.Replace(text, @"(?<![\w])" + Regex.Escape(name) + @"(?![\w])",
                    name == Environment.UserName ? "<user>" : "<pc>", RegexOptions.IgnoreCase);
            }
            return text;
        }

        static void Apply(CrashAnswer? answer, CrashReport report, string? pending)
        {
            if (answer is null) return; // Closed without choosing: keep it and ask next time.
            if (answer.AlwaysSend) AutoSend = true;

            if (!answer.Send)
            {
                AutoSend ??= false;
                if (pending is not null) TryDelete(pending);
                return;
            }

            report.UserNote = answer.Note;
            report.Contact = answer.Contact;
            SendNow(report, pending);
        }

        static bool SendNow(CrashReport report, string? pending)
        {
            try
            {
                var task = Task.Run(async () =>
                {
                    var result = await SendAsync(report).ConfigureAwait(false);
                    // Here rather than after the wait, so a send that outlasts it isn't sent again at the next start.
                    if (result.Done && pending is not null) TryDelete(pending);
                    return result;
                });
                if (!task.Wait(TimeSpan.FromSeconds(12))) return false;
                return task.Result.Id is not null;
            }
            catch { return false; }
        }

        // Done: nobody needs to see this again. Id is null when it was not delivered.
        readonly record struct SendResult(bool Done, int? Id);

        static async Task<SendResult> SendAsync(CrashReport report)
        {
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    using var content = new StringContent(JsonSerializer.Serialize(report, Json), Encoding.UTF8, "application/json");
                    using var response = await Http.PostAsync(Endpoint, content).ConfigureAwait(false);
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        using var doc = JsonDocument.Parse(body);
                        var id = doc.RootElement.TryGetProperty("id", out var v) && v.TryGetInt32(out var n) ? n : 0;
                        AppLog.Info($"Report sent (#{id})");
                        return new(true, id);
                    }

                    AppLog.Warn($"Report refused: {(int)response.StatusCode} {body}");
                    if (response.StatusCode == System.Net.HttpStatusCode.RequestEntityTooLarge && attempt == 0)
                    {
                        // The tail did not fit as asked. Send less of it, once.
                        report.Log = string.Join(Environment.NewLine,
                            report.Log.ReplaceLineEndings("\n").Split('\n').TakeLast(50));
                        continue;
                    }
                    // A bad request is refused for the report itself: resending the same thing will not help.
                    return new(response.StatusCode == System.Net.HttpStatusCode.BadRequest, null);
                }
                catch (Exception ex) { AppLog.Warn("Report not sent: " + ex.Message); return new(false, null); }
            }
            return new(false, null);
        }

        static string? SavePending(CrashReport report)
        {
            try
            {
                Directory.CreateDirectory(PendingFolder);
                var path = Path.Combine(PendingFolder, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
                File.WriteAllText(path, JsonSerializer.Serialize(report, Json));
                return path;
            }
            catch { return null; }
        }

        sealed class Settings
        {
            public bool? AutoSend { get; set; }
            public string InstallId { get; set; } = Guid.NewGuid().ToString();
        }

        static Settings _settings = new();

        static void LoadSettings()
        {
            try
            {
                if (File.Exists(SettingsFile))
                    _settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile), Json) ?? new();
                else SaveSettings(); // writes the id, so it survives before anyone has chosen anything
            }
            catch { _settings = new(); }
        }

        static void SaveSettings()
        {
            try { Directory.CreateDirectory(AppLog.BaseFolder); File.WriteAllText(SettingsFile, JsonSerializer.Serialize(_settings, Json)); }
            catch (Exception ex) { AppLog.Warn("Couldn't save error-reporting settings", ex); }
        }

        static string ReadVersion()
        {
            // The informational version without its build metadata, else the assembly version.
            var info = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrEmpty(info)) return info.Split('+')[0];
            return Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";
        }

        static string OsText() =>
            $"Windows {Environment.OSVersion.Version} {RuntimeInformation.OSArchitecture}".Replace("X64", "x64").Replace("Arm64", "arm64");

        static void TryDelete(string file) { try { File.Delete(file); } catch { } }
    }
}
