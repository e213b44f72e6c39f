namespace Melraren.Services;

/// <summary>
/// How the app registers to start on sign-in.
/// </summary>
public enum StartupMode
{
    /// <summary>No startup registration.</summary>
    None,

    /// <summary>Standard per-user startup.</summary>
    Standard,

    /// <summary>Startup with elevated rights.</summary>
    Elevated
}
