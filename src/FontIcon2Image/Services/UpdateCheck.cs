using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using BravoTra.Diagnostics;

namespace FontIcon2Image.Services;

/// <summary>Checks for a newer version, quietly, on start and then every so often
/// while the app stays open.</summary>
public sealed class UpdateCheck
{
    /// <summary>The file the site publishes. CALVINIX_VERSION_URL overrides it for testing and never needs
    /// setting in real use.</summary>
    public static string VersionUrl =>
        Environment.GetEnvironmentVariable("CALVINIX_VERSION_URL") is { Length: > 0 } s
            ? s
            : "https://vendor.example/iconalive/downloads/version.json";

    public const string ProductPage = "https://vendor.example/iconalive/";

    private const string SiteHost = "vendor.example";

    public enum Status
    {
        /// <summary>Not checking, by the user's choice.</summary>
        Off,
        /// <summary>On, but not one check yet.</summary>
        NotYet,
        Checking,
        Latest,

        /// <summary>A newer version is on the site.</summary>
        Available,

        /// <summary>The last check failed, so nothing is known.</summary>
        Unknown
    }

    /// <summary>The version this program is, as its assembly carries it.</summary>
    public static Version Running { get; } = Trim(Assembly.GetEntryAssembly()?.GetName().Version);

    /// <summary>
    /// One client is shared by every check. The 15-second timeout surfaces as
    /// TaskCanceledException, which is reported as the site not answering in time.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private bool _enabled;
    private bool _busy;
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
    {
        // Long enough that a session left open all day isn't asking for an answer that
        // rarely changes, short enough that it doesn't wait until tomorrow.
        Interval = TimeSpan.FromHours(6),
    };

    // Not at once: start-up shouldn't open a connection before the window is even up.
    private readonly System.Windows.Threading.DispatcherTimer _first = new()
    {
        Interval = TimeSpan.FromSeconds(20),
    };

    public UpdateCheck(bool enabled)
    {
        _enabled = enabled;
        State = enabled ? Status.NotYet : Status.Off;
        // Stops itself first, so the delayed check runs only once.
        _first.Tick += async (_, _) => { _first.Stop(); await CheckAsync(); };
        _timer.Tick += async (_, _) => await CheckAsync();
    }

    /// <summary>Fired after <see cref="State"/> changes, so whatever is on show can follow it.</summary>
    public event Action? Changed;

    public Status State { get; private set; }

    /// <summary>What the site says is current. Null until a check has read it.</summary>
    public Version? Newest { get; private set; }

    public string PageUrl { get; private set; } = ProductPage;

    /// <summary>Why the last check failed, or empty when it didn't.</summary>
    public string Problem { get; private set; } = "";

    /// <summary>When we last asked. Null until we have.</summary>
    public DateTime? CheckedAt { get; private set; }

    public void Start()
    {
        // The periodic timer runs even when checking is off; its ticks then only keep the state at
        // Off.
        _timer.Start();
        if (_enabled)
        {
            _first.Start();
        }
    }

    public void Stop()
    {
        _first.Stop();
        _timer.Stop();
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value)
            {
                return;
            }
            _enabled = value;
            if (value)
            {
                // Turning checking on asks at once instead of waiting for a tick. The expected
                // failures are caught inside CheckAsync.
                _ = CheckAsync();
            }
            else
            {
                Set(Status.Off);
            }
        }
    }

    /// <summary>Asks the site whether there is a newer version.</summary>
    /// <param name="asked">Whether the person asked: a check they ask for runs even with
    /// checking turned off.</param>
    public async Task CheckAsync(bool asked = false)
    {
        // A call made while one is running is dropped, not queued, and gets no result of its own.
        if (_busy)
        {
            return;
        }
        // Raises Changed even when the state is already Off.
        if (!asked && !_enabled)
        {
            Set(Status.Off);
            return;
        }
        _busy = true;
        Set(Status.Checking);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, VersionUrl);
            // Running is trimmed to three parts, so this reads like IconAlive/1.2.0.
            request.Headers.UserAgent.ParseAdd($"IconAlive/{Running}");

            // We want the number as it is now, not as a cache kept it.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            (Version version, string page) = Read(await response.Content.ReadAsStringAsync());
            Newest = version;
            PageUrl = page;
            Problem = "";
            // Local time.
            CheckedAt = DateTime.Now;
            // Turned off while this ran: the person's choice stands over what it found.
            if (asked || _enabled) Set(IsNewer(version, Running) ? Status.Available : Status.Latest);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                        or TaskCanceledException
                                        or JsonException
                                        or FormatException)
        {
            // A failed check is no verdict: a person with no connection must not be told
            // that they are on the newest version.
            Problem = ex is TaskCanceledException
                ? "the site didn't answer in time"
                : ex.Message.TrimEnd('.');
            AppLog.Info("Update check failed: " + Problem);
            CheckedAt = DateTime.Now;
            if (asked || _enabled) Set(Status.Unknown);
        }
        finally
        {
            _busy = false;
        }
    }

    private void Set(Status state)
    {
        State = state;
        Changed?.Invoke();
    }

    /// <summary>The shape the site publishes. Pure, so a sample can be read without a
    /// connection behind it. <c>page</c> is ignored when it isn't on this site.</summary>
    public static (Version Version, string PageUrl) Read(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var text = root.TryGetProperty("version", out var version) && version.ValueKind == JsonValueKind.String
            ? version.GetString()
            : null;
        // A leading v is allowed: "v1.4" reads as 1.4 and comes back as 1.4.0. A bare "2" fails,
        // because Version needs at least two parts.
        if (string.IsNullOrWhiteSpace(text) || !Version.TryParse(text.Trim().TrimStart('v', 'V'), out var parsed))
        {
            throw new FormatException($"The version file names no version Icon Alive can read (\"{text}\").");
        }

        var page = ProductPage;
        // Only https on the site's host or one of its subdomains is accepted. The dot before the
        // host name stops a host that merely ends in the same letters from matching. Anything else
        // keeps the product page.
        if (root.TryGetProperty("page", out var address)
            && address.ValueKind == JsonValueKind.String
            && address.GetString() is { } raw
            && Uri.TryCreate(raw, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && (uri.Host.Equals(SiteHost, StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith($".{SiteHost}", StringComparison.OrdinalIgnoreCase)))
        {
            page = uri.ToString();
        }
        return (Trim(parsed), page);
    }

    /// <summary>
    /// Trims both sides again, so callers may pass versions they read elsewhere as they are.
    /// </summary>
    public static bool IsNewer(Version published, Version running) => Trim(published) > Trim(running);

    private static Version Trim(Version? version) => version is null
        ? new(0, 0, 0)
        : new(version.Major, Math.Max(0, version.Minor), Math.Max(0, version.Build));
}
