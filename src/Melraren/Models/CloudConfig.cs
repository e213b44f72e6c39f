namespace Melraren.Models;

/// <summary>
/// Cloud slide-sync linkage.
/// </summary>
public class CloudConfig
{
    /// <summary>Device token for the cloud backend.</summary>
    public string DeviceToken { get; set; } = string.Empty;

    /// <summary>Device id assigned by the backend.</summary>
    public string DeviceId { get; set; } = string.Empty;

    public string PracticeName { get; set; } = string.Empty;

    /// <summary>Subscription plan as reported by the backend.</summary>
    public string Plan { get; set; } = string.Empty;

    /// <summary>UTC trial expiry as reported by the backend.</summary>
    public string TrialEndsAt { get; set; } = string.Empty;

    /// <summary>UTC stamp of the last successful cloud contact.</summary>
    public string LastCloudOkUtc { get; set; } = string.Empty;
}
