namespace FontIcon2Image.Licensing;

/// <summary>Result of an activation attempt.</summary>
public readonly record struct ActivationResult(bool Ok, string Message);
