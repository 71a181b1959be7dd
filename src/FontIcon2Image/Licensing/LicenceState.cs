// SKELETON: replaced by the product key work.
namespace FontIcon2Image.Licensing;

public static class LicenceState
{
    public static bool IsLicensed { get; private set; }
    public static event Action? Changed;
    public static void Start(string[] args) { }
    public static Task CheckInAsync() => Task.CompletedTask;
    public static Task<ActivationResult> ActivateAsync(string key) => Task.FromResult(new ActivationResult(false, ""));
}
