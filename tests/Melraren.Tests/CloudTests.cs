/*
 * Runs the app's cloud client code end to end against an in-process CloudServer bound to a
 * loopback port the OS picks, with fresh app data for each test. The app's clients reach the
 * server through the MELRAREN_API_URL environment variable, and a separate HttpClient drives the
 * server's dashboard endpoints to set up devices, decks, commands and settings. Tests then read
 * the device record back to see what the app reported. Sync work runs in the background after
 * Start, so most checks poll with EventuallyAsync for up to 20 s instead of asserting right away.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Melraren.Models;
using Melraren.Services;
using MelrarenCloud;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Melraren.Tests;

/// <summary>
/// Melraren Cloud through the app's own code (MelrarenApiClient as ActivationWindow uses it,
/// CloudSyncService.Start for the heartbeat, SyncNowAsync for content) against the stand-in in
/// stubs/MelrarenCloud, started per test on a free loopback port and driven by its dashboard side.
/// </summary>
public sealed class CloudTests : IAsyncLifetime
{
    /// <summary>
    /// Created in InitializeAsync and disposed in DisposeAsync; xUnit builds a new class instance
    /// per test, so each test gets its own server.
    /// </summary>
    private WebApplication _cloud = null!;
    private HttpClient _dashboard = null!;

    public async Task InitializeAsync()
    {
        TestSetup.ResetAppData();
        // Port 0 makes the OS choose a free port, so the real address is known only after
        // StartAsync.
        _cloud = CloudServer.Create("--urls", "http://127.0.0.1:0");
        await _cloud.StartAsync();
        // The trailing slash makes relative paths such as "dashboard/devices/x" resolve under the
        // base address instead of replacing its last segment.
        var url = _cloud.Urls.First() + "/";
        // A process-wide variable, set before any client is built in the test, so every
        // MelrarenApiClient and CloudSyncService created afterwards targets this server.
        Environment.SetEnvironmentVariable("MELRAREN_API_URL", url);
        _dashboard = new HttpClient { BaseAddress = new Uri(url) };
    }

    public async Task DisposeAsync()
    {
        _dashboard.Dispose();
        await _cloud.DisposeAsync();
    }

    // ---- pairing (ActivationWindow) ----

    [Fact]
    public async Task PairCodeClaimedInTheDashboardActivatesTheScreen()
    {
        // Pairing starts without a token; the response carries the code that the dashboard claims
        // and the token the device uses from then on.
        var begin = await new MelrarenApiClient(null).PairBeginAsync();
        var device = new MelrarenApiClient(begin.DeviceToken);
        // Read before the claim, so the test shows the same token going from unclaimed to claimed.
        var before = await device.GetMeAsync();

        // The device_id returned by the claim must equal the id the device itself later reads from
        // GetMe.
        var id = (await Dash(HttpMethod.Post, "dashboard/pair/claim", new
        {
            code = begin.Code, practice = "Smile Dental", name = "Lobby", plan = "trial",
            trial_ends_at = "2031-01-01T00:00:00Z", role = "kiosk",
        })).GetProperty("device_id").GetString();
        var me = await device.GetMeAsync();

        Assert.False(before.Claimed);
        Assert.Null(before.Device);
        Assert.True(me.Claimed);
        Assert.Equal((id, "Lobby", "Smile Dental", "trial", "2031-01-01T00:00:00Z", "kiosk"),
            (me.Device!.Id, me.Device.Name, me.Device.Practice, me.Device.Plan, me.Device.TrialEndsAt, me.Device.Role));
    }

    [Fact]
    public async Task SignInIsRefusedWithAWrongPasswordAndAcceptedWithTheRightOne()
    {
        await Dash(HttpMethod.Post, "dashboard/accounts", new
        {
            email = "dr@smile.example", password = "s3cret", practice = "Smile Dental", plan = "practice",
        });
        var api = new MelrarenApiClient(null);

        // A refused sign-in surfaces as HttpRequestException carrying the status code and the
        // server's message, both checked below.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
            api.RegisterAsync("dr@smile.example", "wrong", "Front desk", null, "presenter"));
        var reg = await api.RegisterAsync("dr@smile.example", "s3cret", "Front desk", null, "presenter");
        // A successful registration already yields a claimed device, with no dashboard claim
        // needed.
        var me = await new MelrarenApiClient(reg.DeviceToken).GetMeAsync();

        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal("Wrong e-mail or password.", refused.Message);   // the server's text, shown to the user
        Assert.True(me.Claimed);
        Assert.Equal((reg.DeviceId, "Front desk", "Smile Dental", "practice"),
            (me.Device!.Id, me.Device.Name, me.Device.Practice, me.Device.Plan));
    }

    [Fact]
    public async Task UnpairedScreensTokenIsRefusedAfterwards()
    {
        var (config, id) = await PairedScreenAsync();
        var api = new MelrarenApiClient(config.Cloud.DeviceToken);   // as SettingsWindow.Unpair_Click

        await api.UnpairSelfAsync();
        // After UnpairSelfAsync the same token gets 401, and the server marks the device revoked.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(api.GetMeAsync);

        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.True((await Device(id)).GetProperty("revoked").GetBoolean());
    }

    // ---- heartbeat (CloudSyncService.Start) ----

    [Fact]
    public async Task HeartbeatSeedsSettingsThenAppliesCadenceCommandsEventsLabelsAndManagedSettings()
    {
        var (config, id) = await PairedScreenAsync();
        // A 10 s cadence, checked later through the gap between two recorded heartbeats.
        await Dash(HttpMethod.Put, $"dashboard/devices/{id}/heartbeat", new { seconds = 10 });
        // Labels are keyed by a slide fingerprint; the heartbeat delivers them and the app stores
        // them in slide_labels.json in the content folder.
        await Dash(HttpMethod.Put, $"dashboard/devices/{id}/labels", new[] { new { fingerprint = "F00D", labels = new[] { "Intro", "Prices" } } });
        // Two commands are queued; the first heartbeat must ack both, and this command's id must
        // be the first ack.
        var commandId = (await Dash(HttpMethod.Post, $"dashboard/devices/{id}/commands", new { type = "restart_slideshow" }))
            .GetProperty("id").GetString();
        await Dash(HttpMethod.Post, $"dashboard/devices/{id}/commands", new { type = "upload_logs" });
        using var sync = new CloudSyncService(config);
        int restarts = 0, managedChanges = 0;
        sync.RestartSlideshowRequested += () => Interlocked.Increment(ref restarts);
        sync.ManagedSettingsChanged += () => Interlocked.Increment(ref managedChanges);
        // Events queued before Start go out with the first heartbeat; the assertions expect
        // exactly these two messages, in order.
        sync.QueueEvent("ERROR", "Disk full");
        sync.QueueEvent("ERROR", "Disk full");   // a repeat is dropped
        sync.QueueEvent("WARN", "Slow network");
        sync.Start();

        // First heartbeat: the server has no settings yet, so the screen seeds its own values.
        JsonElement device = default;
        // Polls until every effect of the first heartbeat is visible: the seed, two acks,
        // non-empty log text, events and the local labels file.
        await EventuallyAsync(async () =>
        {
            device = await Device(id);
            return device.GetProperty("seed").ValueKind == JsonValueKind.Object
                && device.GetProperty("acked_commands").GetArrayLength() == 2
                && device.GetProperty("log_text").GetString() is { Length: > 0 }
                && device.GetProperty("events").GetArrayLength() > 0
                && File.Exists(Path.Combine(config.EffectiveContentFolder, "slide_labels.json"));
        }, "the first heartbeat's seed, command acks, log, events and labels");
        // With no settings on the server, the seed carries the fresh config's own values; 8 s
        // matches the default that ConfigAndLogTests expects from AppConfig.
        Assert.Equal(8, device.GetProperty("seed").GetProperty("slide_seconds").GetInt32());
        Assert.True(device.GetProperty("seed").GetProperty("mute_videos").GetBoolean());
        Assert.Equal(commandId, device.GetProperty("acked_commands")[0].GetString());
        // The uploaded log already contains the line written when upload_logs arrived.
        Assert.Contains("Remote command received: upload_logs", device.GetProperty("log_text").GetString());
        Assert.Equal(new[] { "Disk full", "Slow network" },
            device.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("message").GetString()));
        Assert.Equal(new[] { "Intro", "Prices" }, new SlideLabelStore(config.EffectiveContentFolder).GetLabels("F00D"));

        // Second heartbeat, on the server's 10 s cadence instead of the default 15 s.
        await Dash(HttpMethod.Put, $"dashboard/devices/{id}/settings", new { slide_seconds = 42, mute_videos = false });
        // Polls the saved config on disk rather than the in-memory object, so the managed settings
        // must also have been persisted.
        await EventuallyAsync(() => Task.FromResult(AppConfigService.Load().DefaultSlideDurationSeconds == 42),
            "the managed settings saved");
        // The server records each heartbeat's time; at a 10 s cadence the gap should fall within
        // 9–13 s, which the default 15 s would miss.
        var gap = HeartbeatAt(await Device(id)) - HeartbeatAt(device);

        Assert.False(AppConfigService.Load().MuteAllVideos);
        // The config object handed to the service is updated in place as well.
        Assert.Equal((42, false), (config.DefaultSlideDurationSeconds, config.MuteAllVideos));
        // Raised exactly once over both heartbeats, so seeding did not count as a managed change.
        Assert.Equal(1, managedChanges);
        Assert.InRange(gap.TotalSeconds, 9, 13);
        Assert.Equal(1, restarts);   // acked once, run once
    }

    [Fact]
    public async Task FatalCrashIsReportedWithTheLogTail()
    {
        var (config, id) = await PairedScreenAsync();
        using var sync = new CloudSyncService(config);
        // FatalReporter is static and shared by every test, so the finally block clears it again.
        CrashGuard.FatalReporter = sync.ReportFatalAsync;   // as App joins them
        try
        {
            // The device is read immediately afterwards, so the test relies on the report having
            // reached the server by the time HandleFatal returns.
            CrashGuard.HandleFatal(new InvalidOperationException("render loop died"), "AppDomain");
        }
        finally { CrashGuard.FatalReporter = null; }

        var device = await Device(id);
        var fatal = device.GetProperty("events")[0];
        Assert.Equal("FATAL", fatal.GetProperty("level").GetString());
        // The message starts with the source in brackets, followed by the exception type and its
        // message.
        Assert.StartsWith("[AppDomain] System.InvalidOperationException: render loop died", fatal.GetProperty("message").GetString());
        Assert.Contains("FATAL [AppDomain]", device.GetProperty("log_text").GetString());
    }

    [Fact]
    public async Task ExpiredTrialSyncsNoContent()
    {
        // A trial that ended a day ago, written in round-trip ("O") format.
        var (config, id) = await PairedScreenAsync("trial", DateTime.UtcNow.AddDays(-1).ToString("O"));
        await AssignNewDeckAsync(id, "Spring");
        using var sync = new CloudSyncService(config);
        sync.Start();

        // A successful cloud call sets LastCloudOkUtc, so a heartbeat has completed before the
        // forced sync.
        await EventuallyAsync(() => Task.FromResult(config.Cloud.LastCloudOkUtc != ""), "a heartbeat");
        await sync.SyncNowAsync();

        Assert.False(File.Exists(Path.Combine(config.EffectiveContentFolder, "playlist.json")));
        Assert.False(Directory.Exists(Path.Combine(config.EffectiveContentFolder, "decks")));
        // The server's slides map stays empty for this device, so nothing was rendered or
        // reported.
        Assert.Empty((await Device(id)).GetProperty("slides").EnumerateObject());
    }

    [Fact]
    public async Task RevokedTokenUnpairsTheScreen()
    {
        var (config, id) = await PairedScreenAsync();
        await Dash(HttpMethod.Post, $"dashboard/devices/{id}/revoke");
        using var sync = new CloudSyncService(config);
        // Asynchronous continuations keep the test's code from running inline on the thread that
        // raises UnpairedRemotely.
        var unpaired = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        sync.UnpairedRemotely += () => unpaired.TrySetResult();
        sync.Start();

        // WaitAsync throws TimeoutException if the event has not fired within 20 s.
        await unpaired.Task.WaitAsync(TimeSpan.FromSeconds(20));

        // Both the live config and the saved one are cleared, and the saved practice name is
        // cleared too.
        Assert.Equal(("", ""), (config.Cloud.DeviceToken, config.Cloud.DeviceId));
        var saved = AppConfigService.Load().Cloud;
        Assert.Equal(("", "", ""), (saved.DeviceToken, saved.DeviceId, saved.PracticeName));
    }

    // ---- content (CloudSyncService.SyncNowAsync -> CloudDeckSyncService) ----

    [Fact]
    public async Task DecksDownloadRenderSwitchFromTheCacheAndEvictTheLeastRecentlyUsed()
    {
        var (config, id) = await PairedScreenAsync();
        var folder = config.EffectiveContentFolder;

        var a = await AssignNewDeckAsync(id, "Spring");
        // Returns the status messages from that run; the first activation of a deck must include a
        // download.
        var first = await RunUntilActiveAsync(config, a);
        var playlist = JsonSerializer.Deserialize<PlaylistManifest>(File.ReadAllText(Path.Combine(folder, "playlist.json")))!;
        // Playlist paths are relative to the content folder and point into decks/cloud_<deckId>.
        Assert.Equal([$"decks/cloud_{a}/slide_001.png", $"decks/cloud_{a}/slide_002.png"], playlist.Items.Select(i => i.FileName));
        Assert.All(playlist.Items, i => Assert.True(new FileInfo(Path.Combine(folder, i.FileName)).Length > 0));
        Assert.Contains(first, m => m.StartsWith("Downloading"));
        // The server holds the device's two reported slides under the deck id.
        Assert.Equal(2, (await Device(id)).GetProperty("slides").GetProperty(a).GetProperty("slides").GetArrayLength());

        var b = await AssignNewDeckAsync(id, "Summer");
        await RunUntilActiveAsync(config, b);
        await Dash(HttpMethod.Put, $"dashboard/devices/{id}/deck", new { deck_id = a });
        var back = await RunUntilActiveAsync(config, a);
        // Switching back to deck a reuses its folder with no download.
        Assert.DoesNotContain(back, m => m.StartsWith("Downloading"));
        Assert.Contains(back, m => m.Contains("from the local cache"));

        var c = await AssignNewDeckAsync(id, "Autumn");
        await RunUntilActiveAsync(config, c);
        var d = await AssignNewDeckAsync(id, "Winter");
        // Four decks have now been used, and the assertion below expects three folders to remain.
        await RunUntilActiveAsync(config, d);
        // b was used least recently (a came back after it), so the fourth deck evicts b.
        Assert.Equal(new[] { $"cloud_{a}", $"cloud_{c}", $"cloud_{d}" }.Order(),
            Directory.GetDirectories(Path.Combine(folder, "decks")).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task DeckVideosAreAddedToAndRemovedFromExtrasCloud()
    {
        var (config, id) = await PairedScreenAsync();
        var deck = await AssignNewDeckAsync(id, "Spring");
        // The bytes need not be a real video; the test only checks that the downloaded file
        // matches them byte for byte.
        var video = Encoding.ASCII.GetBytes("not really an mp4, but bytes all the same");
        // A byte[] body goes out raw through Dash, the same way as a PDF deck upload.
        var mediaId = (await Dash(HttpMethod.Post, $"dashboard/decks/{deck}/media?name=intro.mp4", video)).GetProperty("id").GetString();
        // The local name is the media id, an underscore, then the uploaded name, under
        // extras/cloud.
        var file = Path.Combine(config.EffectiveContentFolder, "extras", "cloud", mediaId + "_intro.mp4");

        await RunUntilAsync(config, () => File.Exists(file), "the video downloaded");
        Assert.Equal(video, File.ReadAllBytes(file));

        await Dash(HttpMethod.Delete, $"dashboard/decks/{deck}/media/{mediaId}");
        // A later sync deletes the local file and drops the entry from the cloud-media.json index.
        await RunUntilAsync(config, () => !File.Exists(file), "the video removed");
        Assert.DoesNotContain(mediaId!, File.ReadAllText(Path.Combine(config.EffectiveContentFolder, "extras", "cloud", "cloud-media.json")));
    }

    // ---- helpers ----

    /// <summary>A screen paired through the dashboard code, its config saved as ActivationWindow does.</summary>
    private async Task<(AppConfig Config, string DeviceId)> PairedScreenAsync(string plan = "free", string? trialEndsAt = null)
    {
        var begin = await new MelrarenApiClient(null).PairBeginAsync();
        var id = (await Dash(HttpMethod.Post, "dashboard/pair/claim", new
        {
            code = begin.Code, practice = "Smile Dental", name = "Lobby", plan, trial_ends_at = trialEndsAt, role = "presenter",
        })).GetProperty("device_id").GetString()!;
        // Each screen gets its own new content folder, so decks and playlists from other tests
        // stay separate.
        var config = new AppConfig { ContentFolder = TestSetup.NewFolder() };
        config.Cloud = new CloudConfig
        {
            DeviceToken = begin.DeviceToken, DeviceId = id, PracticeName = "Smile Dental", Plan = plan, TrialEndsAt = trialEndsAt ?? "",
        };
        // Saved to disk because the code under test also reads the saved config through
        // AppConfigService.Load.
        AppConfigService.Save(config);
        return (config, id);
    }

    /// <summary>Uploads a new two-page deck and assigns it to the device; returns the deck id.</summary>
    private async Task<string> AssignNewDeckAsync(string deviceId, string name)
    {
        // The name goes into the query string unescaped; the tests use single plain words only.
        var deckId = (await Dash(HttpMethod.Post, "dashboard/decks?name=" + name, TestPdf.TwoPages())).GetProperty("id").GetString()!;
        await Dash(HttpMethod.Put, $"dashboard/devices/{deviceId}/deck", new { deck_id = deckId });
        return deckId;
    }

    /// <summary>
    /// A deck counts as active once playlist.json references its folder, for example
    /// "decks/cloud_&lt;deckId&gt;/".
    /// </summary>
    private Task<List<string>> RunUntilActiveAsync(AppConfig config, string deckId) =>
        RunUntilAsync(config, () => File.Exists(Path.Combine(config.EffectiveContentFolder, "playlist.json"))
            && File.ReadAllText(Path.Combine(config.EffectiveContentFolder, "playlist.json")).Contains($"decks/cloud_{deckId}/"),
            $"deck {deckId} active");

    /// <summary>One app run: Start (its first heartbeat brings the assignment), then Sync Now until
    /// <paramref name="done"/>; returns the status messages the service reported.</summary>
    private static async Task<List<string>> RunUntilAsync(AppConfig config, Func<bool> done, string what)
    {
        var reports = new List<string>();
        // A new service per call stands for one app run, so the heartbeat sent on Start fetches
        // the current assignment.
        using var sync = new CloudSyncService(config);
        // StatusChanged may be raised from background work, so the list is guarded by a lock.
        sync.StatusChanged += m => { lock (reports) reports.Add(m); };
        sync.Start();
        await EventuallyAsync(async () => { await sync.SyncNowAsync(); return done(); }, what);
        await sync.SyncNowAsync();   // waits out a refresh the heartbeat may still be finishing
        // A copy taken under the lock, so messages raised later do not change the returned list.
        lock (reports) return [.. reports];
    }

    /// <summary>Polls until <paramref name="condition"/> holds, for at most 20 s.</summary>
    private static async Task EventuallyAsync(Func<Task<bool>> condition, string what)
    {
        // The condition runs before each deadline check, so a condition that already holds returns
        // with no delay.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Timed out waiting for {what}.");
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// RoundtripKind keeps the timestamp's kind instead of converting it to local time.
    /// </summary>
    private static DateTime HeartbeatAt(JsonElement device) =>
        DateTime.Parse(device.GetProperty("last_heartbeat").GetProperty("at").GetString()!, null,
            System.Globalization.DateTimeStyles.RoundtripKind);

    private Task<JsonElement> Device(string id) => Dash(HttpMethod.Get, $"dashboard/devices/{id}");

    /// <summary>A dashboard call: a byte[] body goes as is, anything else as JSON.</summary>
    private async Task<JsonElement> Dash(HttpMethod method, string path, object? body = null)
    {
        // A byte[] is sent as ByteArrayContent with no content type, any other body as JSON, and
        // null sends no body.
        using var request = new HttpRequestMessage(method, path)
        {
            Content = body switch { null => null, byte[] bytes => new ByteArrayContent(bytes), _ => JsonContent.Create(body) },
        };
        using var response = await _dashboard.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // A failed call fails the test with the method, path, status and response text.
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
        // An empty body gives a default (Undefined) element; Clone lets the element outlive its
        // JsonDocument.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }
}

/// <summary>A minimal valid PDF, built as text with its xref offsets computed here.</summary>
internal static class TestPdf
{
    /// <summary>
    /// Objects 3 and 4 are 400×300 pages under the page tree in object 2, with the catalog in
    /// object 1.
    /// </summary>
    public static byte[] TwoPages()
    {
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 300] >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 300] >>",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // The xref table needs each object's byte offset; the text is ASCII, so the character
            // count equals the byte count. The first object starts at 9, the length of
            // "%PDF-1.4\n".
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Entry 0 is the free-list head with generation 65535; the count is objects + 1 = 5.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, "n", a space
        // and a newline, for example "0000000009 00000 n \n".
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // startxref gives the offset of the "xref" keyword, taken before the table was appended.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
