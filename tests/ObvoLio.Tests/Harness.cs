using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FlightDeck;
using Microsoft.Win32;
using ObvoLio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObvoLio.Tests;

/// <summary>
/// One test's surroundings: the test profile emptied, a window-thread context on the test thread,
/// standard output captured, and the sim state file and stub server it starts.
/// </summary>
sealed class Harness : IDisposable
{
    public const string Aircraft = "TITLE = Airbus A320neo\nPLANE LATITUDE = 50.0379\nPLANE LONGITUDE = 8.5622\n" +
        "PLANE HEADING DEGREES TRUE = -10\nGROUND VELOCITY = 250\nPLANE ALTITUDE = 12000\n";

    public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    public static string LocalData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    static string Root => Path.GetDirectoryName(Environment.GetEnvironmentVariable("HOME"))!;
    static int _stamps;

    readonly TextWriter _console = Console.Out;
    readonly StringWriter _out = new();
    readonly TextWriter _syncOut;
    readonly string _state = Path.Combine(Root, "sim.txt");

    public FlightDeckServer? Server { get; private set; }
    public string ServerUrl { get; private set; } = "";

    public Harness()
    {
        // Never the real user's profile: test.runsettings points HOME and the XDG folders here.
        if (Root != "/tmp/obvolio-tests" || !AppData.StartsWith(Root)) throw new InvalidOperationException("Run the tests with test.runsettings.");
        foreach (string d in new[] { "ObvoLio", "Microsoft Flight Simulator", "Microsoft Flight Simulator 2024" })
            if (Directory.Exists(Path.Combine(AppData, d))) Directory.Delete(Path.Combine(AppData, d), true);
        foreach (string d in new[] { Path.Combine(LocalData, "ObvoLio"), Path.Combine(LocalData, "Packages"), Path.Combine(Root, "gsx") })
            if (Directory.Exists(d)) Directory.Delete(d, true);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Fsdreamteam", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Run", false);
        Environment.SetEnvironmentVariable("SIM_STATE_FILE", null);
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        _syncOut = TextWriter.Synchronized(_out);
        Console.SetOut(_syncOut);
    }

    /// <summary>What the stand-ins printed so far.</summary>
    public string Output { get { lock (_syncOut) return _out.ToString(); } }

    public TrayApp App() => new(true);

    /// <summary>A TrayApp linked with the stub server's code.</summary>
    public TrayApp LinkedApp()
    {
        var app = App();
        Assert.True(Wait(app.LinkAsync(Server!.Code)).ok);
        return app;
    }

    /// <summary>Starts the stub server on a free port and points settings.json's server_url at it.</summary>
    public void StartServer(string path = "position")
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        ServerUrl = $"http://127.0.0.1:{port}/api/simlink/{path}";
        Directory.CreateDirectory(Path.Combine(AppData, "ObvoLio"));
        File.WriteAllText(Path.Combine(AppData, "ObvoLio", "settings.json"), $"{{\"server_url\":\"{ServerUrl}\"}}");
        Server = new FlightDeckServer(port, "Test Pilot");
    }

    /// <summary>Writes the sim state file, with a new write time each call, and points SIM_STATE_FILE at it.</summary>
    public void State(string text)
    {
        File.WriteAllText(_state, text);
        File.SetLastWriteTimeUtc(_state, DateTime.UtcNow.AddSeconds(++_stamps));
        Environment.SetEnvironmentVariable("SIM_STATE_FILE", _state);
    }

    public void RemoveState() => File.Delete(_state);

    /// <summary>GSX's panel folder with its menu and tooltip files, found through HKCU\Software\Fsdreamteam\root.</summary>
    public static void InstallGsx(string menu, string tooltip)
    {
        string root = Path.Combine(Root, "gsx");
        string panel = Path.Combine(root, "MSFS", "fsdreamteam-gsx-pro", "html_ui", "InGamePanels", "FSDT_GSX_Panel");
        Directory.CreateDirectory(panel);
        File.WriteAllText(Path.Combine(panel, "menu"), menu);
        File.WriteAllText(Path.Combine(panel, "tooltip"), tooltip);
        using var k = Registry.CurrentUser.CreateSubKey(@"Software\Fsdreamteam");
        k.SetValue("root", root);
    }

    /// <summary>The app's SimClient, as TrayApp joins it to its window.</summary>
    public static SimClient Sim(TrayApp app) =>
        (SimClient)typeof(TrayApp).GetField("_sim", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app)!;

    /// <summary>Runs the window thread's messages until the condition holds; false after the time is up.</summary>
    public static bool Until(Func<bool> done, double seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    public static void Wait(Task t) { Assert.True(Until(() => t.IsCompleted)); t.GetAwaiter().GetResult(); }
    public static T Wait<T>(Task<T> t) { Wait((Task)t); return t.Result; }

    public void Dispose()
    {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        Console.SetOut(_console);
        Server?.Dispose();
        Environment.SetEnvironmentVariable("SIM_STATE_FILE", null);
        if (File.Exists(_state)) File.Delete(_state);
    }
}
