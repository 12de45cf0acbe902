// Stand-in for FlightDeck's server, which can't be had here: a small working replacement for the calls
// that SimLink makes (claim, position, revoke), on HttpListener at http://127.0.0.1:<port>/. Standard
// input stands in for the FlightDeck tablet, a command a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FlightDeck;

public sealed class FlightDeckServer : IDisposable
{
    public const string Help = "Tablet commands: open, close, choose N, tune HZ, remote on|off, airports ICAO…, unlink";

    static readonly Random Rng = new();
    readonly HttpListener _http = new();
    readonly string _pilot;
    /// <summary>Known tokens; also the lock for all state below.</summary>
    readonly HashSet<string> _tokens = new();
    readonly List<object> _commands = new();
    string[] _airports = Array.Empty<string>();
    bool _remote;
    int _tunes;

    /// <summary>The pairing code that a claim must bring.</summary>
    public string Code { get; private set; } = "";

    public FlightDeckServer(int port, string pilot)
    {
        _pilot = pilot;
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
        _http.Start();
        NewCode();
        Task.Run(Serve);
    }

    void NewCode()
    {
        Code = Random(6, "ABCDEFGHJKLMNPQRSTUVWXYZ23456789");
        Console.WriteLine($"Pairing code: {Code}");
    }

    static string Random(int n, string chars)
    {
        lock (Rng) return new string(Enumerable.Range(0, n).Select(_ => chars[Rng.Next(chars.Length)]).ToArray());
    }

    /// <summary>One line from the tablet.</summary>
    public void Tablet(string line)
    {
        var w = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        lock (_tokens)
        {
            switch (w[0])
            {
                case "open" or "close": _commands.Add(new { cmd = w[0] }); break;
                case "choose" when w.Length == 2 && int.TryParse(w[1], out int n): _commands.Add(new { cmd = "choose", n }); break;
                case "tune" when w.Length == 2 && double.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double f):
                    _commands.Add(new { cmd = "tune", id = $"tune-{++_tunes}", f }); break;
                case "remote" when w.Length == 2 && w[1] is "on" or "off": _remote = w[1] == "on"; break;
                case "airports": _airports = w.Skip(1).Select(a => a.ToUpperInvariant()).ToArray(); break;
                case "unlink": _tokens.Clear(); break;
                default: Console.WriteLine(Help); return;
            }
        }
        Console.WriteLine($"ok: {line.Trim()}");
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); }
            catch (Exception) { return; }   // stopped
            try { Handle(ctx); }
            catch (Exception e)
            {
                try { Answer(ctx, 400, new { error = e.Message }); }
                catch (Exception) { }   // the client is gone
            }
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
        string? auth = ctx.Request.Headers["Authorization"];
        string? token = auth != null && auth.StartsWith("Bearer ") ? auth.Substring(7) : null;
        lock (_tokens)
        {
            switch (ctx.Request.Url.Segments.Last())
            {
                case "claim":
                    if (JsonDocument.Parse(body).RootElement.GetProperty("code").GetString() != Code)
                    {
                        Answer(ctx, 400, new { error = "Unknown or expired code" });
                        return;
                    }
                    token = Random(32, "0123456789abcdef");
                    _tokens.Add(token);
                    Console.WriteLine($"Linked as {_pilot}");
                    NewCode();
                    Answer(ctx, 200, new { token, pilot_name = _pilot });
                    return;
                case "position":
                    if (token == null || !_tokens.Contains(token)) { Answer(ctx, 401, new { error = "Unknown token" }); return; }
                    Console.WriteLine(Describe(JsonDocument.Parse(body).RootElement));
                    Answer(ctx, 200, new { gsx_remote = _remote, airports = _airports, commands = _commands.ToArray() });
                    _commands.Clear();
                    return;
                case "revoke":
                    if (token != null) _tokens.Remove(token);
                    Answer(ctx, 200, new { });
                    return;
                default:
                    Answer(ctx, 404, new { error = "Not found" });
                    return;
            }
        }
    }

    /// <summary>One line per push: position, GSX menu and gate, OOOI times, tune result.</summary>
    static string Describe(JsonElement p)
    {
        var gsx = p.GetProperty("gsx");
        var oooi = p.GetProperty("oooi");
        string Time(string name) => oooi.GetProperty(name) is { ValueKind: JsonValueKind.Number } t
            ? DateTimeOffset.FromUnixTimeSeconds(t.GetInt64()).ToString("HH:mm:ss") : "--";
        string Deg(string name) => gsx.GetProperty(name) is { ValueKind: JsonValueKind.Number } d
            ? d.GetDouble().ToString("0.000000", CultureInfo.InvariantCulture) : "--";
        string menu = gsx.GetProperty("menu_open").GetBoolean()
            ? $"\"{gsx.GetProperty("title").GetString()}\" [{string.Join(" / ", gsx.GetProperty("items").EnumerateArray().Select(i => i.GetString()))}]"
            : "closed";
        string line = FormattableString.Invariant(
            $"PUSH {p.GetProperty("lat").GetDouble():0.0000},{p.GetProperty("lon").GetDouble():0.0000} hdg {p.GetProperty("hdg").GetDouble():0} {p.GetProperty("gs").GetDouble():0} kt {p.GetProperty("alt").GetDouble():0} ft")
            + (p.GetProperty("on_ground").GetBoolean() ? " on ground" : "") + $" \"{p.GetProperty("title").GetString()}\""
            + $" | GSX menu {menu}, gate \"{gsx.GetProperty("gate").GetString()}\" at {Deg("gate_lat")},{Deg("gate_lon")}"
            + $" | OOOI out {Time("out_")} off {Time("off")} on {Time("on_")} in {Time("in_")}";
        if (p.GetProperty("tune") is { ValueKind: JsonValueKind.Object } tune)
            line += $" | tune {tune.GetProperty("id").GetString()} " + (tune.GetProperty("ok").GetBoolean()
                ? $"ok {tune.GetProperty("got_khz").GetInt32()} kHz" : $"failed: {tune.GetProperty("error").GetString()}");
        return line;
    }

    static void Answer(HttpListenerContext ctx, int status, object body)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    public void Dispose() => _http.Close();
}

static class Program
{
    static void Main(string[] args)
    {
        int port = 5055;
        string pilot = "Test Pilot";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--pilot") pilot = args[i + 1];
        }
        using var server = new FlightDeckServer(port, pilot);
        Console.WriteLine($"FlightDeck stand-in on http://127.0.0.1:{port}/ · {FlightDeckServer.Help}");
        string? line;
        while ((line = Console.ReadLine()) != null) server.Tablet(line);
        Thread.Sleep(Timeout.Infinite);   // no console left: keep serving
    }
}
