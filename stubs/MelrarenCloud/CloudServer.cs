// A stand-in for the Melraren Cloud server (the control plane), for runs and tests: the device API
// that MelrarenApiClient calls (v1/...) and a small unauthenticated dashboard side (dashboard/...)
// so a run can pair, assign decks and videos, queue commands and read back what a device reported.
// All state lives in memory; each CloudServer.Create starts with fresh state. Contract: MelrarenApiClient.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace MelrarenCloud;

public static class CloudServer
{
    /// <summary>A configured, not yet started stand-in (tests: "--urls", "http://127.0.0.1:0").</summary>
    public static WebApplication Create(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();

        // Errors without a body (bad JSON, unknown route, wrong method) still answer {"error": ...}.
        app.UseStatusCodePages(async ctx =>
        {
            var res = ctx.HttpContext.Response;
            await res.WriteAsJsonAsync(new { error = $"{res.StatusCode} {ReasonPhrases.GetReasonPhrase(res.StatusCode)}" });
        });

        var s = new State();
        MapDevice(app, s);
        MapDashboard(app, s);
        return app;
    }

    // ---------------------------------------------------------------- device API (bearer token)

    private static void MapDevice(WebApplication app, State s)
    {
        app.MapPost("/v1/pair/begin", () =>
        {
            lock (s)
            {
                var d = new Device { Id = NewId(), Token = NewToken(), Code = s.NewCode() };
                s.Devices[d.Id] = d;
                return Results.Json(new { code = d.Code, device_token = d.Token });
            }
        });

        app.MapGet("/v1/device/me", (HttpRequest req) => s.AsDevice(req, d => Results.Json(new
        {
            claimed = d.Claimed,
            device = d.Claimed
                ? new { id = d.Id, name = d.Name, practice = d.Practice, plan = d.Plan, trial_ends_at = d.TrialEndsAt, role = d.Role }
                : null
        }), allowUnclaimed: true));

        app.MapPost("/v1/device/register", (RegisterIn body) =>
        {
            lock (s)
            {
                if (body.Email is null || !s.Accounts.TryGetValue(body.Email.Trim(), out var acc) || acc.Password != body.Password)
                    return Err(401, "Wrong e-mail or password.");
                var d = new Device
                {
                    Id = NewId(), Token = NewToken(), Claimed = true, Name = body.Name, Practice = acc.Practice,
                    Plan = acc.Plan ?? "free", TrialEndsAt = acc.TrialEndsAt, Role = body.Role ?? "presenter", ProfileId = body.ProfileId,
                };
                s.Devices[d.Id] = d;
                return Results.Json(new { device_token = d.Token, device_id = d.Id });
            }
        });

        app.MapPost("/v1/device/unpair", (HttpRequest req) => s.AsDevice(req, d =>
        {
            d.Revoked = true;
            return Results.NoContent();
        }, allowUnclaimed: true));

        app.MapPost("/v1/device/heartbeat", (HttpRequest req, HeartbeatIn body) => s.AsDevice(req, d =>
        {
            d.LastHeartbeat = new { version = body.Version, role = body.Role, content = body.Content, at = DateTime.UtcNow.ToString("O") };
            var deck = d.DeckId is { } deckId && s.Decks.TryGetValue(deckId, out var dk) ? dk : null;
            return Results.Json(new
            {
                heartbeat_seconds = d.HeartbeatSeconds,
                plan = new { plan = d.Plan, trial_ends_at = d.TrialEndsAt },
                commands = d.Commands.Select(c => new { id = c.Id, type = c.Type }),
                settings = d.Settings,
                latest_version = s.LatestVersion,
                update_window = s.UpdateWindow,
                deck = deck is null ? null : new
                {
                    id = deck.Id, name = deck.Name, rev = deck.Rev.ToString(), file_ready = deck.Pdf.Length > 0,
                    source_type = "pdf", media = deck.Media.Select(m => new { id = m.Id, name = m.Name, rev = m.Rev }),
                },
                labels = d.Labels.Select(l => new { fingerprint = l.Key, labels = JsonSerializer.Serialize(l.Value) }),
            });
        }));

        app.MapPost("/v1/device/events", (HttpRequest req, EventsIn body) => s.AsDevice(req, d =>
        {
            d.Events.AddRange(body.Events ?? []);
            return Results.NoContent();
        }));

        app.MapPost("/v1/device/logs", (HttpRequest req, LogsIn body) => s.AsDevice(req, d =>
        {
            d.LogText = body.Text ?? "";
            return Results.NoContent();
        }));

        app.MapPost("/v1/device/commands/ack", (HttpRequest req, AckIn body) => s.AsDevice(req, d =>
        {
            foreach (var id in body.Ids ?? [])
                if (d.Commands.RemoveAll(c => c.Id == id) > 0) d.AckedCommands.Add(id);
            return Results.NoContent();
        }));

        app.MapPost("/v1/device/settings/seed", (HttpRequest req, Settings body) => s.AsDevice(req, d =>
        {
            if (d.Settings is not null) return Results.Json(new { seeded = false });
            d.Seed = body;
            d.Settings = body with { };
            return Results.Json(new { seeded = true });
        }));

        app.MapGet("/v1/device/deck/file", (HttpRequest req) => s.AsDevice(req, d =>
            d.DeckId is { } id && s.Decks.TryGetValue(id, out var deck) && deck.Pdf.Length > 0
                ? Results.File(deck.Pdf, "application/pdf", $"{deck.Name}.pdf")
                : Err(404, "No deck is assigned to this screen.")));

        app.MapGet("/v1/device/media/{id}", (HttpRequest req, string id) => s.AsDevice(req, d =>
            s.Decks.Values.SelectMany(k => k.Media).FirstOrDefault(m => m.Id == id) is { } m
                ? Results.File(m.Bytes, "application/octet-stream", m.Name)
                : Err(404, "Unknown media.")));

        app.MapPost("/v1/device/decks/{deckId}/slides", (HttpRequest req, string deckId, SlidesIn body) => s.AsDevice(req, d =>
        {
            d.Slides[deckId] = new { rev = body.Rev, slides = body.Slides ?? [] };
            return Results.NoContent();
        }));

        app.MapPost("/v1/device/thumbs/check", (HttpRequest req, ThumbsCheckIn body) => s.AsDevice(req, d =>
            Results.Json(new { missing = (body.Fingerprints ?? []).Distinct().Where(f => !d.Thumbs.ContainsKey(f)).ToList() })));

        app.MapPut("/v1/device/thumbs/{fingerprint}", async (HttpRequest req, string fingerprint) =>
        {
            var bytes = await ReadBytes(req);
            return s.AsDevice(req, d =>
            {
                if (bytes.Length == 0) return Err(400, "Empty thumbnail.");
                d.Thumbs[fingerprint] = bytes;
                return Results.NoContent();
            });
        });
    }

    // ---------------------------------------------------------------- dashboard side (no auth)

    private static void MapDashboard(WebApplication app, State s)
    {
        app.MapPost("/dashboard/pair/claim", (ClaimIn body) =>
        {
            lock (s)
            {
                var code = (body.Code ?? "").Replace(" ", "").Replace("-", "").ToUpperInvariant();
                var d = s.Devices.Values.FirstOrDefault(x => !x.Claimed && !x.Revoked && x.Code == code);
                if (d is null) return Err(404, "Unknown pairing code.");
                d.Claimed = true;
                d.Code = null;
                d.Practice = body.Practice;
                d.Name = body.Name;
                d.Plan = body.Plan ?? "free";
                d.TrialEndsAt = body.TrialEndsAt;
                d.Role = body.Role ?? "presenter";
                return Results.Json(new { device_id = d.Id });
            }
        });

        app.MapPost("/dashboard/accounts", (AccountIn body) =>
        {
            lock (s)
            {
                if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrEmpty(body.Password))
                    return Err(400, "email and password are required.");
                s.Accounts[body.Email.Trim()] = body with { Plan = body.Plan ?? "free" };
                return Results.NoContent();
            }
        });

        app.MapPost("/dashboard/decks", async (HttpRequest req, string? name, string? id) =>
        {
            var pdf = await ReadBytes(req);
            lock (s)
            {
                if (pdf.Length == 0) return Err(400, "Send the PDF bytes as the body.");
                Deck? deck;
                if (id is null)
                {
                    if (string.IsNullOrWhiteSpace(name)) return Err(400, "name is required for a new deck.");
                    deck = new Deck { Id = NewId(), Name = name };
                    s.Decks[deck.Id] = deck;
                }
                else if (!s.Decks.TryGetValue(id, out deck)) return Err(404, "Unknown deck.");
                if (!string.IsNullOrWhiteSpace(name)) deck.Name = name;
                deck.Pdf = pdf;
                deck.Rev++;
                return Results.Json(new { id = deck.Id, rev = deck.Rev.ToString() });
            }
        });

        app.MapPost("/dashboard/decks/{deckId}/media", async (HttpRequest req, string deckId, string? name) =>
        {
            var bytes = await ReadBytes(req);
            lock (s)
            {
                if (!s.Decks.TryGetValue(deckId, out var deck)) return Err(404, "Unknown deck.");
                if (bytes.Length == 0 || string.IsNullOrWhiteSpace(name)) return Err(400, "Send ?name=FILE and the file bytes as the body.");
                var m = new Media(NewId(), name, "1", bytes);
                deck.Media.Add(m);
                return Results.Json(new { id = m.Id, rev = m.Rev });
            }
        });

        app.MapDelete("/dashboard/decks/{deckId}/media/{mediaId}", (string deckId, string mediaId) =>
        {
            lock (s)
            {
                if (!s.Decks.TryGetValue(deckId, out var deck)) return Err(404, "Unknown deck.");
                return deck.Media.RemoveAll(m => m.Id == mediaId) > 0 ? Results.NoContent() : Err(404, "Unknown media.");
            }
        });

        app.MapPut("/dashboard/devices/{id}/deck", (string id, AssignIn body) => s.Dash(id, d =>
        {
            if (body.DeckId is null || !s.Decks.ContainsKey(body.DeckId)) return Err(404, "Unknown deck.");
            d.DeckId = body.DeckId;
            return Results.NoContent();
        }));

        app.MapDelete("/dashboard/devices/{id}/deck", (string id) => s.Dash(id, d =>
        {
            d.DeckId = null;
            return Results.NoContent();
        }));

        app.MapPost("/dashboard/devices/{id}/commands", (string id, CommandIn body) => s.Dash(id, d =>
        {
            if (string.IsNullOrWhiteSpace(body.Type)) return Err(400, "type is required.");
            var cmd = new Command(NewId(), body.Type);
            d.Commands.Add(cmd);
            return Results.Json(new { id = cmd.Id });
        }));

        app.MapPut("/dashboard/devices/{id}/settings", (string id, Settings body) => s.Dash(id, d =>
        {
            var cur = d.Settings ?? new Settings(null, null, null, null, null, null);
            d.Settings = new Settings(
                body.StartOnLaunch ?? cur.StartOnLaunch, body.MuteVideos ?? cur.MuteVideos, body.SlideSeconds ?? cur.SlideSeconds,
                body.CursorLock ?? cur.CursorLock, body.WindowCatcher ?? cur.WindowCatcher, body.AutoUpdate ?? cur.AutoUpdate);
            return Results.NoContent();
        }));

        app.MapPut("/dashboard/devices/{id}/labels", (string id, List<LabelIn> body) => s.Dash(id, d =>
        {
            d.Labels = new();
            foreach (var l in body.Where(l => !string.IsNullOrEmpty(l.Fingerprint)))
                d.Labels[l.Fingerprint!] = l.Labels ?? [];
            return Results.NoContent();
        }));

        app.MapPut("/dashboard/devices/{id}/plan", (string id, PlanIn body) => s.Dash(id, d =>
        {
            if (string.IsNullOrWhiteSpace(body.Plan)) return Err(400, "plan is required.");
            d.Plan = body.Plan;
            d.TrialEndsAt = body.TrialEndsAt;
            return Results.NoContent();
        }));

        app.MapPut("/dashboard/devices/{id}/heartbeat", (string id, HeartbeatSecondsIn body) => s.Dash(id, d =>
        {
            d.HeartbeatSeconds = body.Seconds;
            return Results.NoContent();
        }));

        app.MapPut("/dashboard/release", (ReleaseIn body) =>
        {
            if (body.UpdateWindow is { } w && !TimeOnly.TryParseExact(w, "HH:mm", out _))
                return Err(400, "update_window must be HH:mm.");
            lock (s)
            {
                s.LatestVersion = body.LatestVersion;
                s.UpdateWindow = body.UpdateWindow;
            }
            return Results.NoContent();
        });

        app.MapPost("/dashboard/devices/{id}/revoke", (string id) => s.Dash(id, d =>
        {
            d.Revoked = true;
            return Results.NoContent();
        }));

        app.MapGet("/dashboard/devices/{id}", (string id) => s.Dash(id, d => Results.Json(new
        {
            id = d.Id, name = d.Name, practice = d.Practice, plan = d.Plan, trial_ends_at = d.TrialEndsAt, role = d.Role,
            claimed = d.Claimed, revoked = d.Revoked, profile_id = d.ProfileId,
            last_heartbeat = d.LastHeartbeat, events = d.Events, log_text = d.LogText,
            acked_commands = d.AckedCommands, pending_commands = d.Commands, seed = d.Seed, settings = d.Settings,
            deck_id = d.DeckId, heartbeat_seconds = d.HeartbeatSeconds, labels = d.Labels,
            slides = d.Slides, thumbs = d.Thumbs.Keys,
        })));
    }

    // ---------------------------------------------------------------- helpers and state

    private static IResult Err(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    private static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6));
    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    private static async Task<byte[]> ReadBytes(HttpRequest req)
    {
        using var ms = new MemoryStream();
        await req.Body.CopyToAsync(ms);
        return ms.ToArray();
    }

    private sealed class State
    {
        public readonly Dictionary<string, Device> Devices = new();
        public readonly Dictionary<string, AccountIn> Accounts = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Deck> Decks = new();
        public string? LatestVersion, UpdateWindow;

        private const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";   // no I, O, 0, 1

        public string NewCode()
        {
            while (true)
            {
                var code = RandomNumberGenerator.GetString(CodeChars, 6);
                if (!Devices.Values.Any(d => d.Code == code)) return code;
            }
        }

        /// <summary>Runs a device call under the lock: 401 for an unknown or revoked token,
        /// 403 for a device nobody has claimed yet (only /me and unpair take those).</summary>
        public IResult AsDevice(HttpRequest req, Func<Device, IResult> handle, bool allowUnclaimed = false)
        {
            var header = req.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
            lock (this)
            {
                var d = Devices.Values.FirstOrDefault(x => x.Token == token && token.Length > 0);
                if (d is null || d.Revoked) return Err(401, "Unknown or revoked device token.");
                if (!d.Claimed && !allowUnclaimed) return Err(403, "This screen is not paired yet: claim its code in the dashboard.");
                return handle(d);
            }
        }

        /// <summary>Runs a dashboard call on one device under the lock (404 for an unknown id).</summary>
        public IResult Dash(string id, Func<Device, IResult> handle)
        {
            lock (this)
                return Devices.TryGetValue(id, out var d) ? handle(d) : Err(404, "Unknown device.");
        }
    }

    private sealed class Device
    {
        public required string Id, Token;
        public string? Code, Name, Practice, TrialEndsAt, DeckId, LogText;
        public string Plan = "free", Role = "presenter";
        public JsonElement? ProfileId;
        public bool Claimed, Revoked;
        public int? HeartbeatSeconds;
        public object? LastHeartbeat;
        public Settings? Settings, Seed;
        public readonly List<EventIn> Events = new();
        public readonly List<Command> Commands = new();
        public readonly List<string> AckedCommands = new();
        public Dictionary<string, List<string>> Labels = new();
        public readonly Dictionary<string, object> Slides = new();
        public readonly Dictionary<string, byte[]> Thumbs = new();
    }

    private sealed class Deck
    {
        public required string Id, Name;
        public int Rev;
        public byte[] Pdf = [];
        public readonly List<Media> Media = new();
    }

    private sealed record Media(string Id, string Name, string Rev, byte[] Bytes);
    private sealed record Command(string Id, string Type);

    // Request bodies (snake_case on the wire).
    internal sealed record Settings(bool? StartOnLaunch, bool? MuteVideos, int? SlideSeconds, bool? CursorLock, bool? WindowCatcher, bool? AutoUpdate);
    internal sealed record RegisterIn(string? Email, string? Password, string? Name, JsonElement? ProfileId, string? Role);
    internal sealed record HeartbeatIn(string? Version, string? Role, JsonElement? Content);
    internal sealed record EventIn(string? Level, string? Message);
    internal sealed record EventsIn(List<EventIn>? Events);
    internal sealed record LogsIn(string? Text);
    internal sealed record AckIn(List<string>? Ids);
    internal sealed record SlideIn(int Position, string? Fingerprint, string? Type);
    internal sealed record SlidesIn(JsonElement? Rev, List<SlideIn>? Slides);
    internal sealed record ThumbsCheckIn(List<string>? Fingerprints);
    internal sealed record ClaimIn(string? Code, string? Practice, string? Name, string? Plan, string? TrialEndsAt, string? Role);
    internal sealed record AccountIn(string? Email, string? Password, string? Practice, string? Plan, string? TrialEndsAt);
    internal sealed record AssignIn(string? DeckId);
    internal sealed record CommandIn(string? Type);
    internal sealed record LabelIn(string? Fingerprint, List<string>? Labels);
    internal sealed record PlanIn(string? Plan, string? TrialEndsAt);
    internal sealed record HeartbeatSecondsIn(int? Seconds);
    internal sealed record ReleaseIn(string? LatestVersion, string? UpdateWindow);
}
