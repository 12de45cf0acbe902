/*
 * Builds a fixed-size settings window that links this PC with a code, shows link, sim and GSX
 * status, and toggles two startup options. The TrayApp passed in owns all the state; the form
 * reads it in RefreshView and calls into it for linking, unlinking and startup changes.
 * RefreshView runs on construction, on ShowAndFocus, on every StatusChanged event while visible,
 * and once a second from a timer that only runs while the form is shown. The _refreshing flag
 * stops checkbox handlers from writing back values that RefreshView itself just loaded. Closing by
 * the user only hides the form, so one instance lives on and is shown again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ObvoLio;

/// <summary>
/// Front door: linking, what's connected, diagnostics.
/// </summary>
public sealed class SettingsForm : Form
{
    /// <summary>
    /// Source of every value shown and target of every action taken; the form keeps no state of its
    /// own beyond the two flags below.
    /// </summary>
    readonly TrayApp _app;

    /// <summary>
    /// Status colours: Good for linked, live or ready, Warn for not linked or connected but not
    /// live, Bad for a failed link, Muted for idle or progress text.
    /// </summary>
    static readonly Color Good = Color.FromArgb(22, 163, 74);
    static readonly Color Warn = Color.FromArgb(217, 119, 6);
    static readonly Color Bad  = Color.FromArgb(220, 38, 38);
    static readonly Color Muted = Color.FromArgb(100, 110, 125);
    static readonly Color Accent = Color.FromArgb(43, 143, 224);

    readonly Label _acct, _acctHint, _sim, _gsx;
    readonly Label _msg;
    readonly Panel _linkPanel, _linkedPanel;
    readonly TextBox _code;
    readonly Button _linkBtn;
    readonly CheckBox _startWin, _startMsfs;
    /// <summary>
    /// True only while RefreshView assigns checkbox values, so their CheckedChanged handlers return
    /// early instead of calling back into the app.
    /// </summary>
    bool _refreshing;
    /// <summary>
    /// True while a link request is awaited; it keeps TextChanged from re-enabling the button and
    /// lets Link ignore a second trigger.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Drives RefreshView once a second; started and stopped from VisibleChanged, so it never ticks
    /// while hidden.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };

    public SettingsForm(TrayApp app)
    {
        _app = app;
        Text = "Tordaria SimLink";
        Icon = app.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);
        ClientSize = new Size(480, 548);
        BackColor = Color.White;

        // Header
        var logo = new PictureBox { Image = new Icon(app.AppIcon, 48, 48).ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(20, 18, 44, 44) };
        var title = new Label { Text = "Tordaria SimLink", Font = new Font("Segoe UI Semibold", 15f), AutoSize = true, Location = new Point(74, 16) };
        var sub = new Label { Text = $"Version {TrayApp.Version} · connects MSFS to FlightDeck", ForeColor = Muted, AutoSize = true, Location = new Point(76, 46) };
        Controls.AddRange(new Control[] { logo, title, sub });

        // Account box
        var acctBox = Box("FlightDeck account", 78, 220);
        _acct = new Label { Font = new Font("Segoe UI Semibold", 10.5f), AutoSize = false, Bounds = new Rectangle(14, 26, 412, 22) };
        _acctHint = new Label { ForeColor = Muted, AutoSize = false, Bounds = new Rectangle(14, 48, 412, 20) };
        acctBox.Controls.AddRange(new Control[] { _acct, _acctHint });

        // The link panel and the linked panel overlap in the same box; RefreshView makes exactly
        // one of them visible depending on Paired.
        _linkPanel = new Panel { Bounds = new Rectangle(14, 72, 414, 116) };
        var l1 = new Label { Text = "1.  Get a 6-character code from FlightDeck (Settings app).", AutoSize = false, Bounds = new Rectangle(0, 0, 414, 20) };
        var open = new Button { Text = "Get a code in FlightDeck  ↗", Bounds = new Rectangle(18, 22, 210, 30), FlatStyle = FlatStyle.System };
        open.Click += (_, _) => TrayApp.OpenUrl(_app.EfbUrl + "#simlink");
        var l2 = new Label { Text = "2.  Enter it here:", AutoSize = false, Bounds = new Rectangle(0, 62, 120, 20) };
        _code = new TextBox { Bounds = new Rectangle(18, 84, 150, 30), MaxLength = 6, CharacterCasing = CharacterCasing.Upper, Font = new Font("Consolas", 15f, FontStyle.Bold), TextAlign = HorizontalAlignment.Center };
        _linkBtn = new Button { Text = "Link this PC", Bounds = new Rectangle(178, 84, 120, 31), Enabled = false, FlatStyle = FlatStyle.System };
        // The button is usable only for exactly six characters after trimming and only when no
        // link is running; for example "AB12C" or a pending request leaves it disabled.
        _code.TextChanged += (_, _) => _linkBtn.Enabled = !_busy && _code.Text.Trim().Length == 6;
        // Enter links only when the button would accept a click; the key press is suppressed so
        // the text box does not process it further.
        _code.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return && _linkBtn.Enabled) { e.SuppressKeyPress = true; Link(); } };
        _linkBtn.Click += (_, _) => Link();
        _linkPanel.Controls.AddRange(new Control[] { l1, open, l2, _code, _linkBtn });

        _linkedPanel = new Panel { Bounds = new Rectangle(14, 76, 414, 40) };
        var openF = new Button { Text = "Open FlightDeck  ↗", Bounds = new Rectangle(0, 0, 160, 30), FlatStyle = FlatStyle.System };
        openF.Click += (_, _) => TrayApp.OpenUrl(_app.EfbUrl);
        var unlink = new Button { Text = "Unlink this PC", Bounds = new Rectangle(170, 0, 130, 30), FlatStyle = FlatStyle.System };
        unlink.Click += async (_, _) =>
        {
            // Nothing is unlinked unless the user answers Yes.
            if (MessageBox.Show(this, "Stop sending this PC's sim data to your FlightDeck account?", "Unlink", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            await _app.UnlinkAsync();
            // After unlinking, the refresh swaps in the link panel, which is why the code box can
            // take focus next.
            RefreshView();
            _code.Focus();
        };
        _linkedPanel.Controls.AddRange(new Control[] { openF, unlink });

        acctBox.Controls.AddRange(new Control[] { _linkPanel, _linkedPanel });

        // Shared result line for link and startup messages, written only through Say and not
        // cleared by RefreshView.
        _msg = new Label { AutoSize = false, Bounds = new Rectangle(14, 192, 412, 20) };
        acctBox.Controls.Add(_msg);

        // Status box
        var statusBox = Box("Status", 308, 84);
        statusBox.Controls.Add(new Label { Text = "Sim", ForeColor = Muted, Bounds = new Rectangle(14, 26, 50, 20) });
        _sim = new Label { AutoSize = false, Bounds = new Rectangle(64, 26, 362, 20), Font = new Font("Segoe UI Semibold", 9.5f) };
        statusBox.Controls.Add(new Label { Text = "GSX", ForeColor = Muted, Bounds = new Rectangle(14, 52, 50, 20) });
        _gsx = new Label { AutoSize = false, Bounds = new Rectangle(64, 52, 362, 20) };
        statusBox.Controls.AddRange(new Control[] { _sim, _gsx });

        // Startup options
        var opts = Box("Startup", 402, 84);
        _startMsfs = new CheckBox { Text = "Start automatically with Microsoft Flight Simulator", AutoSize = true, Location = new Point(14, 26) };
        _startWin = new CheckBox { Text = "Start automatically when I sign in to Windows", AutoSize = true, Location = new Point(14, 52) };
        _startMsfs.CheckedChanged += (_, _) =>
        {
            if (_refreshing) return;
            // The app reports whether the change worked and a message; the following refresh
            // reloads the checkbox, so it shows the real setting even if the change failed.
            var (ok, msg) = _app.SetStartWithMsfs(_startMsfs.Checked);
            Say(msg, ok ? Good : Warn);
            RefreshView();
        };
        _startWin.CheckedChanged += (_, _) => { if (!_refreshing) { _app.StartWithWindows = _startWin.Checked; RefreshView(); } };
        opts.Controls.AddRange(new Control[] { _startMsfs, _startWin });

        // Footer
        var log = new LinkLabel { Text = "Open log folder", AutoSize = true, Location = new Point(22, 514), LinkColor = Muted };
        log.LinkClicked += (_, _) => TrayApp.OpenUrl(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvoLio"));
        var exit = new LinkLabel { Text = "Exit SimLink", AutoSize = true, Location = new Point(130, 514), LinkColor = Muted };
        exit.LinkClicked += (_, _) => { if (MessageBox.Show(this, "Quit Tordaria SimLink? FlightDeck will fall back to ACARS positions.", "Exit", MessageBoxButtons.YesNo) == DialogResult.Yes) _app.ExitApp(); };
        var close = new Button { Text = "Close", Bounds = new Rectangle(370, 508, 90, 30), FlatStyle = FlatStyle.System };
        close.Click += (_, _) => Hide();
        CancelButton = close;
        Controls.AddRange(new Control[] { log, exit, close });

        _timer.Tick += (_, _) => RefreshView();
        _app.StatusChanged += OnStatus;
        // Only a user close is turned into a hide; other close reasons such as Windows shutdown go
        // ahead and close the form.
        FormClosing += (_, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        VisibleChanged += (_, _) => { if (Visible) _timer.Start(); else _timer.Stop(); };
        RefreshView();
    }

    /// <summary>
    /// Skips the refresh while hidden or disposed, so events arriving then do not touch controls.
    /// </summary>
    void OnStatus() { if (Visible && !IsDisposed) RefreshView(); }

    /// <summary>
    /// Adds a group box at x 16 and width 448 directly to the form; Box("Status", 308, 84) spans y
    /// 308 to 392, just above the startup box at 402.
    /// </summary>
    GroupBox Box(string text, int y, int h)
    {
        var g = new GroupBox { Text = text, Bounds = new Rectangle(16, y, 448, h) };
        Controls.Add(g);
        return g;
    }

    public void ShowAndFocus()
    {
        RefreshView();
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        // Briefly setting TopMost raises the window above others before Activate, then returns it
        // to normal stacking.
        TopMost = true; Activate(); TopMost = false;
        // When unlinked, focus goes straight to the code box so the user can type at once.
        if (!_app.Paired) _code.Focus();
    }

    void RefreshView()
    {
        _refreshing = true;
        try
        {
            if (_app.Paired)
            {
                // An empty or null pilot name leaves the bare "✓  Linked" text.
                _acct.Text = "✓  Linked" + (string.IsNullOrEmpty(_app.PilotName) ? "" : $" as {_app.PilotName}");
                _acct.ForeColor = Good;
                _acctHint.Text = "Your position and GSX show up in FlightDeck while MSFS runs.";
            }
            else
            {
                _acct.Text = "Not linked yet";
                _acct.ForeColor = Warn;
                _acctHint.Text = "Link this PC to your FlightDeck account to get started:";
            }
            _linkPanel.Visible = !_app.Paired;
            _linkedPanel.Visible = _app.Paired;

            _sim.Text = _app.StatusLine;
            // Green when live, amber when the sim is connected but not live, grey otherwise.
            _sim.ForeColor = _app.Live ? Good : _app.SimConnected ? Warn : Muted;

            _gsx.Text = _app.GsxLine;
            // The GSX line turns green only when it begins with "controlled" or "ready"; any other
            // text stays grey.
            _gsx.ForeColor = _app.GsxLine.StartsWith("controlled") || _app.GsxLine.StartsWith("ready") ? Good : Muted;

            // These assignments can raise CheckedChanged; the _refreshing flag set above makes
            // those handlers do nothing.
            _startMsfs.Checked = _app.StartWithMsfs;
            _startWin.Checked = _app.StartWithWindows;
        }
        finally { _refreshing = false; }
    }

    /// <summary>
    /// Runs from both the button click and the Enter key; the length and _busy checks make a second
    /// trigger during a pending request return at once.
    /// </summary>
    async void Link()
    {
        string code = _code.Text.Trim();
        if (code.Length != 6 || _busy) return;
        _busy = true;
        _linkBtn.Enabled = false;
        _code.Enabled = false;
        Say("Linking…", Muted);
        try
        {
            // Disabling the code box and button before the await stops input changes while the
            // request is out.
            var (ok, msg) = await _app.LinkAsync(code);
            Say(msg, ok ? Good : Bad);
            // Clearing the code on success also keeps the button disabled in the finally block,
            // since the empty text fails the length check.
            if (ok) _code.Text = "";
        }
        finally
        {
            _busy = false;
            _code.Enabled = true;
            // Re-enables the button only if the box still holds six characters, as after a failed
            // link with the code left in place.
            _linkBtn.Enabled = _code.Text.Trim().Length == 6;
            RefreshView();
        }
    }

    void Say(string text, Color c) { _msg.Text = text; _msg.ForeColor = c; }

    protected override void Dispose(bool disposing)
    {
        // Detaching from StatusChanged stops the app from keeping a reference to, and calling
        // into, a disposed form.
        if (disposing) { _timer.Dispose(); _app.StatusChanged -= OnStatus; }
        base.Dispose(disposing);
    }
}
