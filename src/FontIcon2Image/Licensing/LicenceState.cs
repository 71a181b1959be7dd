using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using BravoTra.Diagnostics;
using FontIcon2Image.Services;

namespace FontIcon2Image.Licensing;

/// <summary>Whether this copy is unlocked. Only the licence server's yes unlocks it. The activated key is kept
/// in a small file so the person needn't type it again, and each start checks it in: until the server says it
/// still stands, this run is the free version.</summary>
public static class LicenceState
{
    private const string DefaultEndpoint = "https://vendor.example/iconalive/api/licence/";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static string? _key;

    /// <summary>Where activations and check-ins go. CALVINIX_LICENCE_ENDPOINT overrides it for testing and
    /// never needs setting in real use.</summary>
    private static string Endpoint =>
        Environment.GetEnvironmentVariable("CALVINIX_LICENCE_ENDPOINT") is { Length: > 0 } s ? s : DefaultEndpoint;

    private static string SavedFile => Path.Combine(AppPaths.DataFolder, "licence.json");

    public static bool IsLicensed { get; private set; }

    /// <summary>Fired when <see cref="IsLicensed"/> changes. The awaits here resume where the caller was,
    /// so when the UI asks, the UI hears it.</summary>
    public static event Action? Changed;

    /// <summary>Loads the key an earlier run activated, for <see cref="CheckInAsync"/> to ask about. It unlocks
    /// nothing by itself: a file is no yes from the server. Call once at start.</summary>
    public static void Start(string[] args)
    {
        try
        {
            if (File.Exists(SavedFile))
            {
                _key = JsonSerializer.Deserialize<Saved>(File.ReadAllText(SavedFile))?.Key;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn("Couldn't read the saved activation", ex);
        }
    }

    /// <summary>Activates a product key with the licence server.</summary>
    public static async Task<ActivationResult> ActivateAsync(string key)
    {
        key = key.Trim();
        if (key.Length == 0)
        {
            return new(false, "Type or paste your product key first.");
        }

        var answer = await AskAsync("activate", key);
        if (answer is null)
        {
            return new(false, "Couldn't reach the licence server. Check your connection and try again.");
        }
        if (!answer.Ok)
        {
            AppLog.Info("Activation refused: " + answer.Message);
            return new(false, answer.Message);
        }

        AppLog.Info("Activated");
        Keep(key);
        return new(true, "Thank you! Icon Alive is unlocked, and its exports no longer carry a watermark.");
    }

    /// <summary>Asks the server whether the saved activation still stands, and unlocks this run when it does.
    /// A refusal removes it; no answer leaves this run in the free version and keeps the key for the next start.
    /// Never throws: App doesn't wait for it.</summary>
    public static async Task CheckInAsync()
    {
        if (_key is null)
        {
            return;
        }

        var answer = await AskAsync("check", _key);
        if (answer is null)
        {
            return;
        }
        if (answer.Ok)
        {
            AppLog.Info("Licence check-in: the activation stands");
            IsLicensed = true;
            Changed?.Invoke();
            return;
        }

        AppLog.Warn("The licence server withdrew this copy's activation: " + answer.Message);
        Keep(null);
    }

    /// <summary>What the server said about the key, or null when it couldn't be asked.</summary>
    private static async Task<Answer?> AskAsync(string action, string key)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(Endpoint + action, new { key });
            return await response.Content.ReadFromJsonAsync<Answer>();
        }
        catch (Exception ex)
        {
            // Whatever went wrong, it is no verdict either way.
            AppLog.Warn($"The licence server didn't answer ({action}): {ex.Message}");
            return null;
        }
    }

    /// <summary>Saves the activation, or removes it when null, and tells whoever follows.</summary>
    private static void Keep(string? key)
    {
        _key = key;
        IsLicensed = key is not null;
        try
        {
            if (key is null)
            {
                File.Delete(SavedFile);
            }
            else
            {
                Directory.CreateDirectory(AppPaths.DataFolder);
                File.WriteAllText(SavedFile, JsonSerializer.Serialize(new Saved(key)));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Couldn't update the saved activation", ex);
        }
        Changed?.Invoke();
    }

    private sealed record Saved(string Key);

    private sealed record Answer(bool Ok, string Message = "");
}
