using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Melraren.Services;

/// <summary>
/// Device-side client of the Melraren Cloud control plane: pairing,
/// heartbeat, events, logs, commands, settings seed, deck and media downloads, slide map and
/// thumbnails. JSON is snake_case; the device token goes in a bearer header. A non-2xx reply
/// throws <see cref="HttpRequestException"/> with its status code and the server's error text.
/// </summary>
public sealed class MelrarenApiClient
{
    private const string DefaultBaseUrl = "https://api.melraren.example/";

    // One client per process: a fresh one per call would re-handshake and leak sockets. Its
    // timeout bounds JSON calls; downloads stream after the headers and are not cut off by it.
    private static readonly HttpClient Http = new(CreateHandler()) { Timeout = TimeSpan.FromSeconds(60) };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly Uri _baseAddress;
    private readonly string? _token;

    /// <param name="deviceToken">The device token, or null for the unauthenticated calls.</param>
    public MelrarenApiClient(string? deviceToken)
    {
        _token = string.IsNullOrEmpty(deviceToken) ? null : deviceToken;
        var url = Environment.GetEnvironmentVariable("MELRAREN_API_URL");
        if (string.IsNullOrWhiteSpace(url)) url = DefaultBaseUrl;
        _baseAddress = new Uri(url.EndsWith('/') ? url : url + "/");
    }

    /// <summary>The HTTP handler for cloud traffic (the API and Velopack's update downloads).</summary>
    public static HttpMessageHandler CreateHandler() => new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(15),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),   // follow DNS changes
    };

    // ---- pairing ----

    /// <summary>Starts pairing: a code to enter in the dashboard and a token valid for /me.</summary>
    public Task<PairBeginReply> PairBeginAsync() =>
        SendAsync<PairBeginReply>(HttpMethod.Post, "v1/pair/begin", new { });

    /// <summary>Whether this device has been claimed, and by which practice.</summary>
    public Task<MeReply> GetMeAsync() => SendAsync<MeReply>(HttpMethod.Get, "v1/device/me");

    /// <summary>Registers this device to a practice with the account's e-mail and password
    /// (401 on wrong credentials).</summary>
    public Task<RegisterReply> RegisterAsync(string email, string password, string deviceName,
        string? profileId, string role) =>
        SendAsync<RegisterReply>(HttpMethod.Post, "v1/device/register",
            new { email, password, name = deviceName, profile_id = profileId, role });

    /// <summary>Tells the server this device leaves its practice.</summary>
    public Task UnpairSelfAsync() => SendAsync(HttpMethod.Post, "v1/device/unpair", new { });

    // ---- heartbeat and its side channels ----

    /// <summary>Reports version, role and content status; the reply carries everything the
    /// server wants this device to apply.</summary>
    public async Task<SyncDto> HeartbeatAsync(string version, string role, object? content)
    {
        var sync = await SendAsync<SyncDto>(HttpMethod.Post, "v1/device/heartbeat", new { version, role, content });
        sync.Commands ??= [];
        sync.Labels ??= [];
        return sync;
    }

    public Task PushEventsAsync(IEnumerable<object> events) =>
        SendAsync(HttpMethod.Post, "v1/device/events", new { events });

    public Task UploadLogAsync(string text) =>
        SendAsync(HttpMethod.Post, "v1/device/logs", new { text });

    public Task AckCommandsAsync(IEnumerable<string> ids) =>
        SendAsync(HttpMethod.Post, "v1/device/commands/ack", new { ids });

    /// <summary>Offers this screen's local values as the managed settings; false when the server
    /// already has settings.</summary>
    public async Task<bool> SeedSettingsAsync(object settings) =>
        (await SendAsync<SeedReply>(HttpMethod.Post, "v1/device/settings/seed", settings)).Seeded;

    // ---- content ----

    /// <summary>Downloads the assigned deck's PDF to <paramref name="targetPath"/>, reporting the
    /// percentage done when the server sends a Content-Length.</summary>
    public async Task DownloadDeckFileAsync(string targetPath, Action<int>? progressPercent)
    {
        using var response = await SendRawAsync(HttpMethod.Get, "v1/device/deck/file", null,
            HttpCompletionOption.ResponseHeadersRead);
        var total = response.Content.Headers.ContentLength ?? -1L;
        await using var source = await response.Content.ReadAsStreamAsync();
        await using var target = File.Create(targetPath);

        var buffer = new byte[81920];
        long done = 0;
        int read, lastPercent = -1;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            done += read;
            if (total <= 0) continue;
            var percent = (int)(done * 100 / total);
            if (percent == lastPercent) continue;
            lastPercent = percent;
            progressPercent?.Invoke(percent);
        }
    }

    /// <summary>Downloads one of the deck's videos to <paramref name="targetPath"/>.</summary>
    public async Task DownloadMediaAsync(string id, string targetPath)
    {
        using var response = await SendRawAsync(HttpMethod.Get, "v1/device/media/" + Uri.EscapeDataString(id), null,
            HttpCompletionOption.ResponseHeadersRead);
        await using var source = await response.Content.ReadAsStreamAsync();
        await using var target = File.Create(targetPath);
        await source.CopyToAsync(target);
    }

    /// <summary>Sends the deck's slide map (position, fingerprint, type per slide).</summary>
    public Task PushDeckSlidesAsync(string deckId, string? rev, IEnumerable<object> slides) =>
        SendAsync(HttpMethod.Post, $"v1/device/decks/{Uri.EscapeDataString(deckId)}/slides", new { rev, slides });

    /// <summary>The fingerprints among <paramref name="fingerprints"/> the server has no thumbnail for.</summary>
    public async Task<List<string>> CheckThumbsAsync(IEnumerable<string> fingerprints) =>
        (await SendAsync<ThumbsCheckReply>(HttpMethod.Post, "v1/device/thumbs/check", new { fingerprints })).Missing ?? [];

    public async Task UploadThumbAsync(string fingerprint, byte[] jpeg)
    {
        var content = new ByteArrayContent(jpeg);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        using var response = await SendRawAsync(HttpMethod.Put, "v1/device/thumbs/" + Uri.EscapeDataString(fingerprint), content);
    }

    // ---- transport ----

    private async Task SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var response = await SendRawAsync(method, path, body is null ? null : JsonContent.Create(body, options: Json));
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        using var response = await SendRawAsync(method, path, body is null ? null : JsonContent.Create(body, options: Json));
        return await response.Content.ReadFromJsonAsync<T>(Json)
               ?? throw new HttpRequestException($"{method} {path}: empty reply", null, response.StatusCode);
    }

    /// <summary>Sends one request; a non-2xx reply throws with its status code and the server's
    /// error text.</summary>
    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, HttpContent? content,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        using var request = new HttpRequestMessage(method, new Uri(_baseAddress, path)) { Content = content };
        if (_token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);

        var response = await Http.SendAsync(request, completion);
        if (response.IsSuccessStatusCode) return response;

        using (response)
        {
            string? error = null;
            try
            {
                var text = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                    error = e.GetString();
            }
            catch { /* not JSON - fall back to the status line */ }
            var status = $"{(int)response.StatusCode} {response.ReasonPhrase}";
            throw new HttpRequestException(string.IsNullOrWhiteSpace(error) ? $"{method} {path} failed: {status}" : error,
                null, response.StatusCode);
        }
    }

    // ---- DTOs ----

    public sealed class PairBeginReply
    {
        public string Code { get; set; } = "";
        public string DeviceToken { get; set; } = "";
    }

    public sealed class MeReply
    {
        public bool Claimed { get; set; }
        public DeviceInfoDto? Device { get; set; }
    }

    public sealed class DeviceInfoDto
    {
        public string Id { get; set; } = "";
        public string? Name { get; set; }
        public string? Practice { get; set; }
        public string? Plan { get; set; }
        public string? TrialEndsAt { get; set; }
        public string? Role { get; set; }
    }

    public sealed class RegisterReply
    {
        public string DeviceToken { get; set; } = "";
        public string DeviceId { get; set; } = "";
    }

    /// <summary>A heartbeat reply.</summary>
    public sealed class SyncDto
    {
        public int? HeartbeatSeconds { get; set; }
        public PlanDto? Plan { get; set; }
        public List<CommandDto> Commands { get; set; } = [];
        public ManagedSettingsDto? Settings { get; set; }
        public string? LatestVersion { get; set; }
        /// <summary>"HH:mm".</summary>
        public string? UpdateWindow { get; set; }
        public DeckDto? Deck { get; set; }
        public List<LabelDto> Labels { get; set; } = [];
    }

    public sealed class PlanDto
    {
        public string Plan { get; set; } = "";
        public string? TrialEndsAt { get; set; }
    }

    public sealed class CommandDto
    {
        public string Id { get; set; } = "";
        public string Type { get; set; } = "";
    }

    /// <summary>Dashboard-managed settings; null = not managed.</summary>
    public sealed class ManagedSettingsDto
    {
        public bool? StartOnLaunch { get; set; }
        public bool? MuteVideos { get; set; }
        public int? SlideSeconds { get; set; }
        public bool? CursorLock { get; set; }
        public bool? WindowCatcher { get; set; }
        public bool? AutoUpdate { get; set; }
    }

    /// <summary>The device's assigned deck.</summary>
    public sealed class DeckDto
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Rev { get; set; }
        public bool FileReady { get; set; }
        /// <summary>"pdf" or "google_drive".</summary>
        public string? SourceType { get; set; }
        public List<MediaDto>? Media { get; set; }
    }

    public sealed class MediaDto
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Rev { get; set; }
    }

    public sealed class LabelDto
    {
        public string Fingerprint { get; set; } = "";
        /// <summary>A JSON array of label strings, held in a string.</summary>
        public string Labels { get; set; } = "[]";
    }

    private sealed class SeedReply
    {
        public bool Seeded { get; set; }
    }

    private sealed class ThumbsCheckReply
    {
        public List<string>? Missing { get; set; }
    }
}
