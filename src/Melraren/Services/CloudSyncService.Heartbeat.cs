using System.Net;
using System.Net.Http;
using Melraren.Models;

namespace Melraren.Services;

/// <summary>
/// The timer-driven half of <see cref="CloudSyncService"/>: the heartbeat and the content refresh.
/// Neither ever throws - a failure is logged and the slideshow plays on its cached content.
/// </summary>
public sealed partial class CloudSyncService
{
    /// <summary>The deck assigned by the last successful heartbeat (null = none, or no heartbeat
    /// yet); the content refresh syncs it.</summary>
    private volatile MelrarenApiClient.DeckDto? _assignedDeck;

    /// <summary>One heartbeat: report version, role and content status, apply the reply, flush
    /// the queued events. A rejected token (401) unpairs this screen.</summary>
    private async Task SafeHeartbeatAsync()
    {
        try
        {
            // The same mapping as ActivationWindow: a "kiosk" device runs as Standalone.
            var role = _config.Role == AppRole.Standalone ? "kiosk" : "presenter";
            var sync = await _api.HeartbeatAsync(CurrentVersion(), role, ContentStatusSnapshot());
            _assignedDeck = sync.Deck;   // before OnSyncResponse: it may start the refresh
            OnSyncResponse(sync);
            await FlushEventsAsync();
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            _authStrikes++;
            Log.Warn($"Heartbeat rejected (401, strike {_authStrikes}): {ex.Message}");
            HandleRemoteUnpair();
        }
        catch (Exception ex)
        {
            Log.Warn("Heartbeat failed: " + ex.Message + (WithinOfflineGrace()
                ? " - within the offline grace; playing cached content."
                : $" - no cloud contact for over {OfflineGrace.TotalDays:0} days; still playing cached content."));
        }
    }

    /// <summary>Syncs the last heartbeat's deck and its videos into the content folder, one
    /// refresh at a time (a caller waits for a running one, then syncs again).</summary>
    private async Task SafeContentRefreshAsync()
    {
        try { await _gate.WaitAsync(); }
        catch (ObjectDisposedException) { return; }   // the service was disposed meanwhile

        var deck = _assignedDeck;
        try
        {
            if (!CloudAllowed() || deck?.SourceType is not ("google_drive" or "pdf")) return;

            var folder = _config.EffectiveContentFolder;
            await CloudDeckSyncService.SyncDeckAsync(_api, deck, folder, _config.GoogleSync.RenderHeightPixels,
                Report, (state, progress, error) => SetContentStatus(deck.Id, deck.Rev, state, progress, error));
            await CloudDeckSyncService.SyncMediaAsync(_api, deck, folder, Report);
        }
        catch (Exception ex)
        {
            if (deck is not null) SetContentStatus(deck.Id, deck.Rev, "error", null, ex.Message);
            Log.Error($"[Cloud] Syncing deck '{deck?.Name}' failed - the slideshow keeps its cached content", ex);
        }
        finally
        {
            try { _gate.Release(); }
            catch (ObjectDisposedException) { }
        }
    }
}
