using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ObvoLio;

internal static class Program
{
    /// <summary>Debug log – check %LOCALAPPDATA%\ObvoLio\log.txt when something doesn't work.</summary>
    public static void Log(string msg)
    {
        try
        {
            // The log folder is always created beside this path before appending, so the first
            // call on a fresh profile still writes; any I/O failure is swallowed so logging can
            // never take the program down.
            string d = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObvoLio");
            System.IO.Directory.CreateDirectory(d);
            System.IO.File.AppendAllText(System.IO.Path.Combine(d, "log.txt"),
                $"{DateTime.Now:HH:mm:ss} {msg}\r\n");
        }
        catch { }
    }

    [STAThread]
    static void Main(string[] args)
    {
        // Forces TLS 1.2 for outgoing web requests, since .NET Framework 4.8 may otherwise
        // negotiate an older protocol.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        // A second start shows the running copy's window instead of opening another tray icon.
        if (EventWaitHandle.TryOpenExisting(TrayApp.ShowEventName, out var running)) { running.Set(); return; }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The Run key and the MSFS entry start the program with --background. The loop runs without a
        // main form: TrayApp stays hidden, and under Mono a hidden main form stops every timer.
        using var app = new TrayApp(!args.Contains("--background"));
        Application.Run();
    }
}
