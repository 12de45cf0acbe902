/*
 * Links this PC to FlightDeck and feeds it sim data. ClaimAsync trades a pairing code for a bearer
 * token kept in Settings, PushAsync posts position, GSX, extras, OOOI and tune data to ServerUrl
 * and raises an event for each part of the reply, and RevokeAsync asks the server to drop the
 * token. Claim and revoke go to URLs built by Beside, every request goes through Post, which adds
 * the stored token, and replies are parsed by Read. A 401 on a push clears the token and pilot
 * name and raises Unpaired.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace ObvoLio;

/// <summary>
/// FlightDeck's side of the link: claims a pairing code, pushes the sim data once a second and hands
/// on what the answer asks for. Events are raised on the caller's (window) thread.
/// </summary>
public sealed class Uploader
{
    /// <summary>
    /// Used only to read replies, binding snake_case keys such as gsx_remote to GsxRemote; request
    /// bodies use JsonContent's defaults, and their members are already named in snake case.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    readonly Settings _settings;
    readonly HttpClient _http = new();
    /// <summary>Set while a push is running; the next one is skipped meanwhile.</summary>
    bool _pushing;

    public Uploader(Settings settings) { _settings = settings; }

    public DateTime LastOk { get; private set; }
    public string? LastError { get; private set; }

    public event Action<bool>? GsxWanted;
    public event Action<string[]>? Airports;
    public event Action<string, int?, string?, double?>? Command;
    public event Action? Unpaired;

    sealed class Reply
    {
        public string? Token { get; set; }
        public string? PilotName { get; set; }
        public string? Error { get; set; }
        public bool? GsxRemote { get; set; }
        public string[]? Airports { get; set; }
        public TabletCommand[]? Commands { get; set; }
    }

    sealed class TabletCommand
    {
        public string Cmd { get; set; } = "";
        public int? N { get; set; }
        public string? Id { get; set; }
        public double? F { get; set; }
    }

    public async Task<(bool ok, string msg)> ClaimAsync(string code)
    {
        try
        {
            using var r = await Post(Beside("claim"), new { code });
            var a = await Read(r);
            // The body is read first so the server's error text can be shown; when there is none,
            // the status code is reported.
            if (r.StatusCode != HttpStatusCode.OK) return (false, a.Error ?? $"Linking failed (HTTP {(int)r.StatusCode})");
            _settings.SetToken(a.Token);
            _settings.PilotName = a.PilotName;
            _settings.Save();
            return (true, $"Linked as {a.PilotName}");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return (false, "Can't reach FlightDeck: " + e.GetBaseException().Message);
        }
    }

    public async Task RevokeAsync()
    {
        try { using var r = await Post(Beside("revoke"), null); }
        catch (Exception e) { Program.Log("Revoke failed: " + e.Message); }
    }

    public async Task PushAsync(SimPosition p, GsxState gsx, SimClient sim)
    {
        // There is no push without a token, and none while the previous one still awaits its
        // answer; finally clears the flag even after an exception.
        if (_settings.GetToken() == null || _pushing) return;
        _pushing = true;
        try
        {
            using var r = await Post(_settings.ServerUrl, new
            {
                lat = p.Lat, lon = p.Lon, hdg = p.Hdg, gs = p.Gs, alt = p.Alt, on_ground = p.OnGround, title = p.Title,
                gsx = gsx.ToPayload(), gsx_version = gsx.Version,
                extras = sim.Extras?.ToPayload(),
                oooi = sim.Oooi.ToPayload(), oooi_version = sim.Oooi.Version,
                tune = sim.LastTune?.ToPayload(),
            });
            if (r.StatusCode == HttpStatusCode.Unauthorized)
            {
                // FlightDeck no longer knows this PC.
                _settings.SetToken(null);
                _settings.PilotName = null;
                _settings.Save();
                Unpaired?.Invoke();
                return;
            }
            // Any other status only records its code, e.g. "HTTP 404", leaving LastOk unchanged
            // and the reply unread.
            if (r.StatusCode != HttpStatusCode.OK) { LastError = $"HTTP {(int)r.StatusCode}"; return; }
            LastOk = DateTime.UtcNow;
            LastError = null;
            var a = await Read(r);
            // GsxWanted fires only when gsx_remote is present, Airports fires for any list, even
            // an empty one, and commands fire one by one in reply order.
            if (a.GsxRemote is bool want) GsxWanted?.Invoke(want);
            if (a.Airports != null) Airports?.Invoke(a.Airports);
            foreach (var c in a.Commands ?? Array.Empty<TabletCommand>()) Command?.Invoke(c.Cmd, c.N, c.Id, c.F);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { LastError = e.GetBaseException().Message; }
        finally { _pushing = false; }
    }

    /// <summary>The server URL with its last path segment replaced by <paramref name="name"/>.</summary>
    string Beside(string name)
    {
        var u = _settings.ServerUrl;
        // Example: .../simlink/position with "claim" gives .../simlink/claim; a URL without any
        // '/' gives just the name.
        return u.Substring(0, u.LastIndexOf('/') + 1) + name;
    }

    Task<HttpResponseMessage> Post(string url, object? body)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = body == null ? null : JsonContent.Create(body) };
        if (_settings.GetToken() is string token) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return _http.SendAsync(req);
    }

    /// <summary>The answer's JSON; an empty reply when it has none.</summary>
    static async Task<Reply> Read(HttpResponseMessage r)
    {
        // A JSON null or malformed JSON gives a Reply whose members are all null.
        try { return await r.Content.ReadFromJsonAsync<Reply>(Json) ?? new(); }
        catch (JsonException) { return new(); }
    }
}
