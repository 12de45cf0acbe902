using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Win32;

#nullable enable

namespace ObvoLio;

/// <summary>
/// FlightDeck GSX bridge. Mirrors the ground-service window of MSFS so the
/// tablet and the pilot in the sim see and push the same menu.
/// </summary>
public sealed class GsxState
{
    /// <summary>
    /// Relative to the "root" value under HKCU\Software\Fsdreamteam; FindFiles joins the two, so a
    /// missing key or folder leaves Found false.
    /// </summary>
    const string PanelRel = @"MSFS\fsdreamteam-gsx-pro\html_ui\InGamePanels\FSDT_GSX_Panel";

    /// <summary>
    /// Both stay null until FindFiles succeeds, and ReadLines treats null as empty, so LoadMenu and
    /// LoadTooltip then do nothing useful.
    /// </summary>
    string? _menuFile, _tipFile;
    /// <summary>
    /// Last write time of the menu file seen by PollGate; the default value makes the first poll
    /// always read the file.
    /// </summary>
    DateTime _menuStamp;

    public bool Found => _menuFile != null;
    /// <summary>True while GSX's couatl engine is running.</summary>
    public bool Couatl { get; set; }
    /// <summary>True while we're operating GSX ourselves.</summary>
    public bool Remote { get; set; }
    public string Title { get; private set; } = "";
    public List<string> Items { get; private set; } = new();
    /// <summary>True while the GSX menu is shown.</summary>
    public bool MenuOpen { get; private set; }
    /// <summary>Current GSX tooltip text.</summary>
    public string Tip { get; private set; } = "";
    /// <summary>Seconds the tooltip is shown for.</summary>
    public int TipTimeout { get; private set; }
    /// <summary>Bumps whenever Tip arrives (even if the text is unchanged) so an identical repeat still flashes.</summary>
    public int TipSeq { get; private set; }
    public int MenuSeq { get; private set; }
    /// <summary>Bumps on every change.</summary>
    public int Version { get; private set; }

    /// <summary>
    /// Every visible change goes through here, so anything outside that pushes state must call it
    /// too.
    /// </summary>
    public void Touch() => Version++;

    // ---- parking gate -----------------------------------------------------

    /// <summary>"Gate 12"-style parking name read from the GSX menu; cached on disk for up to 18 h.</summary>
    public string Gate { get; private set; } = LoadGate();

    static string GatePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObvoLio", "gate.txt");

    static string LoadGate()
    {
        // A gate older than 18 h counts as stale and reads as empty; any I/O error also gives
        // empty rather than failing construction.
        try { return File.Exists(GatePath) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(GatePath)).TotalHours <= 18 ? File.ReadAllText(GatePath).Trim() : ""; }
        catch { return ""; }
    }

    public double? GateLat { get; private set; }
    public double? GateLon { get; private set; }

    public void SetGatePos(double? lat, double? lon)
    {
        // Equal values do not bump Version, so repeated positions cause no extra pushes.
        if (lat == GateLat && lon == GateLon) return;
        GateLat = lat; GateLon = lon;
        Touch();
    }

    /// <summary>Re-reads GSX's menu file when it changes and picks the parking name out of a "Facility [...]" line or the title. Returns true when the gate changed.</summary>
    public bool PollGate()
    {
        if (_menuFile == null) return false;
        try
        {
            var stamp = File.GetLastWriteTimeUtc(_menuFile);
            // An unchanged timestamp means nothing new, which keeps this cheap to call on every
            // poll.
            if (stamp == _menuStamp) return false;
            var lines = ReadLines(_menuFile);
            // An empty read is GSX mid-rewrite: the stamp stays unseen so the next poll reads again.
            if (lines.Count == 0) return false;
            _menuStamp = stamp;
            // Starts as a failed match so the title fallback below runs when no
            // Facility line holds a gate.
            Match m = Match.Empty;
            foreach (var l in lines)
            {
                var fm = Regex.Match(l, @"Facility\s*\[([^\]]+)\]",
                    RegexOptions.IgnoreCase);
                if (fm.Success)
                {
                    // Only the bracketed part of a Facility line is searched, so "Facility [Gate
                    // 12]" yields "Gate 12"; the first matching line wins.
                    m = GateRx.Match(fm.Groups[1].Value);
                    if (m.Success) break;
                }
            }
            // Line 1 is the menu title and is only tried when no Facility line gave a gate.
            if (!m.Success) m = GateRx.Match(lines[0]);
            if (!m.Success) return false;
            // Inner whitespace is collapsed, so "Gate   12" and "Gate 12" count as the same gate
            // and do not retrigger.
            var g = Regex.Replace(m.Groups[1].Value.Trim(), @"\s+", " ");
            if (g == Gate) return false;
            Gate = g;
            // A different facility's coords must not survive the switch.
            GateLon = GateLat = null;
            Touch();
            // The disk cache is best effort; a write failure keeps the new gate in memory only.
            try { Directory.CreateDirectory(Path.GetDirectoryName(GatePath)!); File.WriteAllText(GatePath, g); } catch { }
            Program.Log($"GSX gate from menu: '{g}'  (menu: {lines[0]})");
            return true;
        }
        catch { return false; }
    }

    // A parking designation such as "Gate 12", "Stand B 4" or "NE Ramp 7A".
    static readonly Regex GateRx = new(
        @"\b((?:(?:N|NE|NW|S|SE|SW|E|W)\s+)?(?:Gate|Stand|Parking|Ramp|Remote|Spot|Bay|Apron|Cargo|Dock)(?:\s+[A-Z](?=\s*\d))?\s*(?:No\.?|#)?\s*\d{1,4}[A-Z]?)\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Thirteen service slots in the order ToPayload reads them; index 12 is the passenger count.
    /// </summary>
    double[] _svc = new double[13];

    /// <summary>True when any service value moved by at least its threshold.</summary>
    public bool SetServices(double[] v)
    {
        bool changed = false;
        // A shorter array only compares its own slots, but Clone then replaces the whole array
        // with the shorter one.
        for (int i = 0; i < v.Length && i < _svc.Length; i++)
        {
            // Passenger counts move in large steps, so only a change of 50 or more counts; every
            // other slot uses 0.5, so 1.2 to 1.6 is no change.
            var th = i == 12 ? 50 : 0.5;  // passengers ±50
            if (Math.Abs(v[i] - _svc[i]) >= th) changed = true;
        }
        if (!changed) return false;
        // Cloned so the caller can reuse its buffer without changing the stored baseline.
        _svc = (double[])v.Clone();
        Touch();
        return true;
    }

    public void FindFiles()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Fsdreamteam");
            if (k?.GetValue("root") is not string root || string.IsNullOrWhiteSpace(root)) return;
            var panel = Path.Combine(root, PanelRel);
            if (!Directory.Exists(panel)) return;
            _menuFile = Path.Combine(panel, "menu");
            _tipFile = Path.Combine(panel, "tooltip");
        }
        catch { }
    }

    /// <summary>Format: line 1 = title, lines 2+ = items.</summary>
    public void LoadMenu()
    {
        var lines = ReadLines(_menuFile);
        // Up to three retries 60 ms apart, about 180 ms in all, before an empty read is taken as
        // no menu.
        for (int i = 0; i < 3 && lines.Count == 0; i++)   // the file may be caught mid-rewrite
        {
            Thread.Sleep(60);
            lines = ReadLines(_menuFile);
        }
        if (lines.Count == 0) return;
        Title = lines[0];
        // At most ten items after the title are kept; longer menus are cut.
        Items = lines.Skip(1).Take(10).ToList();
        MenuOpen = true;
        // MenuSeq bumps on every load, even an identical menu, so the tablet can tell a reopened
        // menu from the same one.
        MenuSeq++;
        Touch();
    }

    public void HideMenu()
    {
        if (!MenuOpen) return;
        MenuOpen = false;
        Touch();
    }

    public void LoadTooltip(int timeoutSeconds)
    {
        // The tooltip file is read whole and joined with newlines; a missing file gives an empty
        // tip but still bumps TipSeq.
        Tip = string.Join("\n", ReadLines(_tipFile)).Trim();
        TipTimeout = timeoutSeconds;
        TipSeq++;
        Touch();
    }

    static List<string> ReadLines(string? path)
    {
        if (path == null) return new();
        try
        {
            // GSX may hold the file open while rewriting it.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var r = new StreamReader(fs);
            var lines = new List<string>();
            string? ln;
            while ((ln = r.ReadLine()) != null) lines.Add(ln.TrimEnd());
            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            return lines;
        }
        catch { return new(); }
    }

    /// <summary>
    /// Gate coordinates are rounded to six decimals, about 0.1 m; a null coordinate stays null in
    /// the JSON.
    /// </summary>
    public object ToPayload() => new
    {
        couatl = Couatl, remote = Remote, found = Found, menu_open = MenuOpen,
        gate = Gate, gate_lat = GateLat.HasValue ? Math.Round(GateLat.Value, 6) : (double?)null,
        gate_lon = GateLon.HasValue ? Math.Round(GateLon.Value, 6) : (double?)null,
        title = Title, items = Items, tip = Tip, tip_timeout = TipTimeout, tip_seq = TipSeq, menu_seq = MenuSeq,
        services = new
        {
            water = (int)_svc[0], catering = (int)_svc[1], cabin = (int)_svc[2],
            luggage_fwd = (int)_svc[3], luggage_aft = (int)_svc[4], bags_across = (int)_svc[5],
            fuel_minutes = (int)Math.Round(_svc[6]), fuel_rt = (int)Math.Round(_svc[7]),
            info = (int)Math.Round(_svc[8]),
            speed_kn = Math.Round(_svc[9], 1), progress_pct = Math.Round(_svc[10], 1),
            trapped = _svc[11] >= 0.5, passengers = (int)Math.Round(_svc[12])
        },
    };
}

/// <summary>Extra instrument and cockpit-state values sent alongside the position.</summary>
public sealed class SimExtras
{
    public double IndAlt, PressAlt, Ias, Vs, Agl;
    public bool ParkBrake, Beacon, Nav, Strobe, Landing, Taxi, Logo, Belts, GearDown, SpoilersArmed,
        ApuOn, Battery;
    public int EnginesRunning;
    public int FlapsIdx, XpdrState;

    public double WindDir, WindKt, OatC, TatC, SlpMb;
    public int ComActKhz, ComStbyKhz;

    public object ToPayload() => new
    {
        ind_alt = (int)Math.Round(IndAlt), press_alt = (int)Math.Round(PressAlt),
        ias = (int)Math.Round(Ias), vs = (int)Math.Round(Vs), agl = (int)Math.Round(Agl),
        park_brake = ParkBrake, engines_running = EnginesRunning,
        beacon = Beacon, nav = Nav, strobe = Strobe, landing = Landing, taxi = Taxi, logo = Logo,
        belts = Belts, gear_down = GearDown, flaps_idx = FlapsIdx, spoilers_armed = SpoilersArmed,
        xpdr_state = XpdrState, apu_on = ApuOn, battery = Battery,
        wind_dir = (int)Math.Round(WindDir), wind_kt = (int)Math.Round(WindKt),
        oat_c = Math.Round(OatC, 1), tat_c = Math.Round(TatC, 1), slp_hpa = Math.Round(SlpMb, 1),
        com_act_khz = ComActKhz, com_stby_khz = ComStbyKhz,
    };
}

/// <summary>Outcome of one radio tune request.</summary>
public sealed class TuneResult
{
    public TuneResult(string id, bool ok, int gotKhz, string? error = null)
    {
        Id = id; Ok = ok; GotKhz = gotKhz; Error = error; At = DateTime.UtcNow;
    }
    public string Id { get; }
    public bool Ok { get; }
    public int GotKhz { get; }
    public string? Error { get; }
    public DateTime At { get; }
    public object ToPayload() => new { id = Id, ok = Ok, got_khz = GotKhz, error = Error };
}

/// <summary>OUT / OFF / ON / IN times derived from the simvars: OUT after 5 s rolling on the ground with the parking brake released, OFF after 3 s airborne, ON after 3 s on the ground, IN after 5 s stopped with the parking brake set or the engines off.</summary>
public sealed class Oooi
{
    string _aircraft = "";

    public DateTime? Out { get; private set; }
    public DateTime? Off { get; private set; }
    public DateTime? On { get; private set; }
    public DateTime? In { get; private set; }

    /// <summary>Clears the times when a different aircraft is loaded.</summary>
    public void NoteAircraft(string title)
    {
        if (title == _aircraft) return;
        // The first title seen only records the aircraft; a later different title clears every
        // time and timer.
        if (_aircraft != "") Reset();
        _aircraft = title;
    }

    /// <summary>
    /// Resetting also bumps Version so the tablet drops the old block times.
    /// </summary>
    private void Reset() { Out = Off = On = In = null; _movingSince = _airSince = _groundSince = _stoppedSince = null; Version++; }
    DateTime? _movingSince, _airSince, _groundSince, _stoppedSince;
    public int Version { get; private set; }   // bumps when a time latches or resets

    public void Update(SimPosition p, SimExtras x)
    {
        var now = DateTime.UtcNow;
        // Ground speed above 2 kt counts as rolling; IN needs below 1 kt, so values in between
        // keep both timers as they are.
        bool rolling = p.Gs > 2;

        // OUT: rolling on the ground with the parking brake released; a new OUT after IN starts a new leg.
        if ((Out == null || In != null) && p.OnGround && !x.ParkBrake && rolling)
        {
            _movingSince ??= now;
            // The time recorded is when movement began, not when 5 s had passed; Reset clears
            // _movingSince, so it is copied first.
            if ((now - _movingSince.Value).TotalSeconds >= 5) { var since = _movingSince; if (In != null) Reset(); Out = since; Version++; }
        }
        else if (!rolling) _movingSince = null;
        if (Out != null && Off == null)
        {
            // OFF is stamped at the moment the wheels left the ground; touching down within 3 s
            // restarts the wait.
            if (!p.OnGround) { _airSince ??= now; if ((now - _airSince.Value).TotalSeconds >= 3) { Off = _airSince; Version++; } }
            else _airSince = null;
        }
        if (Off != null && On == null)
        {
            if (p.OnGround) { _groundSince ??= now; if ((now - _groundSince.Value).TotalSeconds >= 3) { On = _groundSince; Version++; } }
            else _groundSince = null;
        }
        if (On != null && In == null)
        {
            // Stopped means under 1 kt with the brake set or every engine off; either one is
            // enough.
            if (p.Gs < 1 && (x.ParkBrake || x.EnginesRunning == 0))
            {
                _stoppedSince ??= now;
                if ((now - _stoppedSince.Value).TotalSeconds >= 5) { In = _stoppedSince; Version++; }
            }
            else _stoppedSince = null;
        }
    }

    static long? Unix(DateTime? t) => t == null ? null
        : (long)(t.Value - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

    /// <summary>
    /// The trailing underscores keep the out, on and in names clear of C# keywords.
    /// </summary>
    public object ToPayload() => new { out_ = Unix(Out), off = Unix(Off), on_ = Unix(On), in_ = Unix(In) };
}

public sealed class TrayApp : Form
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string ShowEventName = "ObvoLio.ShowSettings";
    readonly Uploader _up;
    readonly Settings _settings = Settings.Load();
    readonly NotifyIcon _tray;
    readonly System.Windows.Forms.Timer _retry = new() { Interval = 5000 };
    readonly System.Windows.Forms.Timer _ui = new() { Interval = 1000 };
    readonly ToolStripMenuItem _status, _gsxItem;
    readonly EventWaitHandle _showEvent;
    SimClient? _sim;
    SimPosition? _last;
    public System.Drawing.Icon AppIcon { get; }
    public static string Version => typeof(TrayApp).Assembly.GetName().Version?.ToString(3) ?? "?";
    public string StatusLine { get; private set; } = "Starting…";
    public string GsxLine { get; private set; } = "—";

    public TrayApp(bool openSettings)
    {
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        Opacity = 0;
        // Reading Handle forces the window to exist before SimClient is built with it.
        _ = Handle;  // create the message-loop window now: SimClient delegates to it, and the process exits if no window ever exists
        try { AppIcon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? System.Drawing.SystemIcons.Application; }
        catch { AppIcon = System.Drawing.SystemIcons.Application; }

        _up = new Uploader(_settings);
        _up.GsxWanted += want => { if (_sim != null && _sim.RemoteWanted != want) { _sim.SetRemote(want); UpdateStatus(); } };
        _up.Airports += apts => _sim?.SetAirports(apts);
        _up.Command += (cmd, n, id, f) =>
        {
            if (_sim == null) return;   // no MSFS this session
            // The frequency is given in Hz and passed on as an int; 118.0 MHz is 118000000.
            if (cmd == "tune") { if (id != null && f.HasValue) { _sim.TuneCom1Standby(id, (int)f.Value); Program.Log($"Tune COM1 STBY {f.Value / 1e6:0.000}"); } return; }   // tuning needs no GSX remote mode
            // Any menu command from the tablet turns on remote mode if it is off.
            if (!_sim.RemoteWanted) _sim.SetRemote(true);   // the command flow is itself the authority to operate the panel
            switch (cmd)
            {
                case "open":   _sim.GsxOpenMenu(); break;
                case "close":  _sim.GsxClose(); break;
                case "choose": if (n != null) _sim.GsxChoose(n.Value); break;
            }
        };
        _up.Unpaired += () => Ui(() =>
        { Balloon("Unlinked", "This PC was unlinked from FlightDeck. Link it again to resume.", ToolTipIcon.Warning); UpdateStatus(); ShowSettings(); });

        _status = new ToolStripMenuItem("Starting…") { Enabled = false };
        _gsxItem = new ToolStripMenuItem("GSX: —") { Enabled = false };
        var settings = new ToolStripMenuItem("Settings…", null, (_, _) => ShowSettings()) { Font = new System.Drawing.Font(System.Drawing.SystemFonts.MenuFont, System.Drawing.FontStyle.Bold) };
        var menu = new ContextMenuStrip();
        menu.Items.AddRange(new ToolStripItem[]
        {
            _status, _gsxItem, new ToolStripSeparator(),
            settings,
            new ToolStripMenuItem("Open FlightDeck", null, (_, _) => OpenUrl(EfbUrl)),
            new ToolStripSeparator(),
            new ToolStripMenuItem("Exit", null, (_, _) => ExitApp()),
        });

        _tray = new NotifyIcon { Icon = AppIcon, Text = "Tordaria SimLink", ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => ShowSettings();
        _tray.BalloonTipClicked += (_, _) => ShowSettings();

        // A second instance (opened from the shortcut while we're running in the
        // background) pops this window instead of opening another one.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        // The wait runs on a thread-pool thread, so the window is marshalled back to the UI
        // thread; the -1 timeout and false repeat it for every signal.
        ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) =>
        { try { Ui(() => ShowSettings()); } catch { } }, null, -1, false);

        // Remove MSFS startup entries left behind by an old copy of this app.
        try
        {
            int removed = MsfsAutostart.RemoveStale(Application.ExecutablePath);
            if (removed > 0)
                Program.Log($"Removed {removed} stale MSFS startup entr{(removed == 1 ? "y" : "ies")} for an old SimLink copy.");
        }
        catch (Exception e) { Program.Log("RemoveStale failed: " + e.Message); }
        // Rewrite the Run entry so it points at this exe.
        if (StartWithWindows) StartWithWindows = true;

        // Retry the simulator connection every 5 s; refresh the status every second.
        _retry.Tick += (_, _) => ConnectSim();
        _ui.Tick += (_, _) => UpdateStatus();
        _retry.Start(); _ui.Start();

        ConnectSim();
        UpdateStatus();

        // Deferred through BeginInvoke so the window opens once the message loop is running.
        if (!Paired) BeginInvoke(new Action(() => ShowSettings()));
        else if (openSettings) Balloon("Tordaria SimLink is running", "Linked and running in the tray. Double-click the icon for settings.", ToolTipIcon.Info);
    }

    // Runs an action on the window thread.
    void Ui(Action a) { if (!IsDisposed) BeginInvoke(a); }

    protected override void SetVisibleCore(bool value) => base.SetVisibleCore(false);  // the form exists only to pump messages

    // SimClient posts this message; SimConnect dispatch runs on the window thread.
    protected override void WndProc(ref Message m)
    {
        // SimConnect callbacks are pumped only from here, so all sim events arrive on the window
        // thread.
        if (m.Msg == SimClient.WM_USER_SIMCONNECT) { _sim?.Pump(); return; }
        base.WndProc(ref m);
    }

    public bool Paired => _settings.GetToken() != null;
    public string PilotName => _settings.PilotName;
    public bool SimConnected => _sim?.Connected ?? false;

    /// <summary>Paired, simulator connected and a push accepted within the last 5 s.</summary>
    public bool Live => Paired && SimConnected && (DateTime.UtcNow - _up.LastOk).TotalSeconds < 5;

    public string EfbUrl
    {
        get
        {
            var u = _settings.ServerUrl;          // http://localhost:3000/api/simlink/position
            var i = u.LastIndexOf('/');
            // Cuts the last path segment off the server URL; an index of 8 or less means no path
            // after the scheme and host, so the fixed address is used.
            return i > 8 ? u.Substring(0, i + 1) : "https://flightdeck.example/";
        }
    }

    // ---- actions ---------------------------------------------------------

    public async Task<(bool ok, string msg)> LinkAsync(string code)
    {
        var r = await _up.ClaimAsync(code);
        UpdateStatus();
        if (r.ok) Balloon("Linked", r.msg, ToolTipIcon.Info);
        return r;
    }

    public async Task UnlinkAsync()
    {
        await _up.RevokeAsync();
        // The local token is cleared even if revoking on the server failed, since RevokeAsync's
        // result is not checked.
        _settings.SetToken(null);
        _settings.PilotName = null;
        _settings.Save();
        UpdateStatus();
    }

    // ---- window / tray ---------------------------------------------------

    public bool StartWithWindows
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            return k?.GetValue("ObvoLio") != null;
        }
        set
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) k.SetValue("ObvoLio", $"\"{Application.ExecutablePath}\" --background");
            else k.DeleteValue("ObvoLio", throwOnMissingValue: false);
        }
    }

    public bool StartWithMsfs => MsfsAutostart.IsEnabled();
    public (bool ok, string msg) SetStartWithMsfs(bool on)
        => MsfsAutostart.Set(on, Application.ExecutablePath);

    SettingsForm? _settingsForm;
    public void ShowSettings(bool focusLink = false)
    {
        if (_settingsForm == null || _settingsForm.IsDisposed) _settingsForm = new SettingsForm(this);
        _settingsForm.ShowAndFocus();
    }
    public void ExitApp()
    {
        _tray.Visible = false;
        _settingsForm?.Dispose();
        Application.Exit();
    }

    public static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Program.Log("OpenUrl failed: " + e.Message); }
    }

    // ---- internals -------------------------------------------------------

    void ConnectSim() { _sim ??= CreateSim(); if (!_sim.Connected) _sim.TryConnect(); }

    SimClient CreateSim()
    {
        var sim = new SimClient(Handle);
        sim.ConnectionChanged += up => Ui(() =>
        {
            // A lost connection drops the client entirely, so the next retry tick builds a new
            // one.
            if (!up) { _sim?.Dispose(); _sim = null; _last = null; }
            UpdateStatus();
        });
        // The push is fire-and-forget; failures show up only through LastOk and LastError.
        sim.Position += p => { _last = p; _up.PushAsync(p, sim.Gsx, sim); };
        return sim;
    }

    void UpdateStatus()
    {
        if (!Paired) StatusLine = "Not linked to FlightDeck";
        else if (!SimConnected) StatusLine = "Linked · waiting for MSFS";
        else if (!Live) StatusLine = _last == null
            ? "MSFS connected · waiting for aircraft"
            : $"MSFS connected · not sending ({_up.LastError ?? "…"})";
        else StatusLine = $"LIVE · {(_last?.OnGround == true ? "on ground" : $"{_last?.Alt:0} ft")} · {_last?.Gs:0} kt";

        var g = _sim?.Gsx;
        GsxLine = !SimConnected || g == null ? "—"
            : !g.Found ? "not installed"
            : !g.Couatl ? "not running"
            : _sim!.RemoteWanted ? (g.MenuOpen ? "controlled by FlightDeck · menu open" : "controlled by FlightDeck")
            : "ready (in-sim menu)";

        _status.Text = StatusLine;
        _gsxItem.Text = "GSX: " + GsxLine;
        var full = "Tordaria SimLink — " + StatusLine;
        // NotifyIcon rejects text longer than 63 characters, so the line is cut to fit.
        _tray.Text = full.Length > 63 ? full.Substring(0, 63) : full;   // NotifyIcon.Text must be ≤ 63 chars
        StatusChanged?.Invoke();
    }

    void Balloon(string title, string text, ToolTipIcon icon) => _tray.ShowBalloonTip(4000, title, text, icon);

    /// <summary>Raised from UpdateStatus so the settings window can refresh while it is open.</summary>
    public event Action? StatusChanged;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _retry.Dispose(); _ui.Dispose(); _sim?.Dispose(); _tray.Dispose(); _showEvent.Dispose();
        }
        base.Dispose(disposing);
    }
}
