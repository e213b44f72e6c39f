namespace Melraren.Models;

public class GoogleSyncConfig
{
    public bool Enabled { get; set; } = false;

    /// <summary>Sync mode; defaults to "PublicLink".</summary>
    public string Mode { get; set; } = "PublicLink";

    /// <summary>Shared link used in PublicLink mode.</summary>
    public string PublicLink { get; set; } = string.Empty;

    /// <summary>Path to the service-account credentials file.</summary>
    public string CredentialsPath { get; set; } = string.Empty;

    /// <summary>The target Presentation URL or File ID.</summary>
    public string PresentationUrlOrId { get; set; } = string.Empty;

    /// <summary>Polling interval in minutes (default 30 minutes).</summary>
    public int PollMinutes { get; set; } = 30;

    /// <summary>Target slide render height (default 2160px).</summary>
    public int RenderHeightPixels { get; set; } = 2160;
}
