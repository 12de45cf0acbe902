/*
 * Tests MsfsAutostart's edits to MSFS exe.xml launch files and the app's Windows Run registry
 * value, all inside the profile the Harness empties. Doc wraps Launch.Addon entries in a launch
 * document, Ours builds an entry under the app's own name for a given exe path, and Names lists a
 * file's entry names in document order, so tests can check both what is kept and its order.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;
using static ObvoLio.Tests.Harness;

namespace ObvoLio.Tests;

public class StartupTests
{
    const string Exe = @"C:\SimLink\ObvoLio.exe";
    const string Other = @"<Launch.Addon><Name>Other Tool</Name><Disabled>False</Disabled><Path>C:\Tools\other.exe</Path></Launch.Addon>";

    static string Doc(string addons) => $"<SimBase.Document Type=\"SimConnect\" version=\"1,0\"><Descr>Launch</Descr>{addons}</SimBase.Document>";
    static string Ours(string exe) => $"<Launch.Addon><Name>Tordaria SimLink</Name><Disabled>False</Disabled><Path>{exe}</Path></Launch.Addon>";
    static string[] Names(string file) => XDocument.Load(file).Root!.Elements("Launch.Addon").Select(a => (string)a.Element("Name")!).ToArray();

    [Fact]
    public void Start_with_msfs_writes_our_entry_beside_others()
    {
        using var h = new Harness();
        // With no simulator folder yet, Set fails and writes nothing.
        Assert.Equal((false, "Microsoft Flight Simulator was not found on this PC."), MsfsAutostart.Set(true, Exe));
        string steam = Path.Combine(AppData, "Microsoft Flight Simulator");
        // This folder gets no exe.xml beforehand, so Set must create one there as well as update
        // the existing file.
        string store2024 = Path.Combine(LocalData, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache");
        Directory.CreateDirectory(steam);
        Directory.CreateDirectory(store2024);
        File.WriteAllText(Path.Combine(steam, "exe.xml"), Doc(Other));
        Assert.Equal((true, "SimLink will start with Microsoft Flight Simulator."), MsfsAutostart.Set(true, Exe));
        // Setting twice must still leave a single entry, as Single checks.
        MsfsAutostart.Set(true, Exe);
        foreach (string folder in new[] { steam, store2024 })
        {
            var ours = XDocument.Load(Path.Combine(folder, "exe.xml")).Root!.Elements("Launch.Addon")
                .Single(a => (string)a.Element("Name")! == "Tordaria SimLink");
            Assert.Equal((Exe, "--background", "False"), ((string)ours.Element("Path")!, (string)ours.Element("CommandLine")!, (string)ours.Element("Disabled")!));
        }
        Assert.True(MsfsAutostart.IsEnabled());
        // Turning it off removes only our entry and keeps the other tool.
        Assert.Equal((true, "SimLink will no longer start with Microsoft Flight Simulator."), MsfsAutostart.Set(false, Exe));
        Assert.False(MsfsAutostart.IsEnabled());
        Assert.Equal(new[] { "Other Tool" }, Names(Path.Combine(steam, "exe.xml")));
        // A malformed exe.xml makes Set fail with the parse error appended to the message.
        File.WriteAllText(Path.Combine(steam, "exe.xml"), "<SimBase.Document>");
        var (ok, msg) = MsfsAutostart.Set(true, Exe);
        Assert.False(ok);
        Assert.StartsWith("Couldn't update exe.xml: ", msg);
    }

    [Fact]
    public void Entries_of_an_old_copy_are_removed()
    {
        using var h = new Harness();
        string file = Path.Combine(AppData, "Microsoft Flight Simulator", "exe.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, Doc(Ours(@"C:\Old\ObvoLio.exe") + Ours(Exe) + Other));
        // Only the entry whose path differs from the current exe is removed, and the count of
        // removed entries is returned.
        Assert.Equal(1, MsfsAutostart.RemoveStale(Exe));
        Assert.Equal(new[] { "Tordaria SimLink", "Other Tool" }, Names(file));
        File.WriteAllText(file, Doc(Ours(@"C:\Old\ObvoLio.exe") + Other));
        // Creating and disposing a TrayApp is enough to clear the stale entry.
        h.App().Dispose();
        Assert.Equal(new[] { "Other Tool" }, Names(file));
    }

    [Fact]
    public void Start_with_windows_writes_the_run_value_on_a_fresh_profile()
    {
        using var h = new Harness();
        using var app = h.App();
        // The setter writes the "ObvoLio" Run value as the quoted executable path plus
        // --background, and the getter reads it back.
        app.StartWithWindows = true;
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal($"\"{Application.ExecutablePath}\" --background", run!.GetValue("ObvoLio"));
        Assert.True(app.StartWithWindows);
        app.StartWithWindows = false;
        Assert.False(app.StartWithWindows);
    }
}
