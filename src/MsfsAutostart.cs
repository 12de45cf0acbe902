/*
 * Registers or unregisters a Launch.Addon entry, marked by EntryName, in the exe.xml of each MSFS
 * installation folder present on this PC, so the sim launches the given exe with --background.
 * Folders yields the candidate folders that exist, ExistingFiles those that already hold an
 * exe.xml, and Ours the entries whose Name equals EntryName. IsEnabled, Set and RemoveStale all go
 * through these three.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ObvoLio;

/// <summary>
/// Starting with Microsoft Flight Simulator: MSFS starts the programs listed in the exe.xml in its own
/// folder, one per installed copy.
/// </summary>
public static class MsfsAutostart
{
    /// <summary>
    /// Entries are recognised only by this exact Name, so entries written under any other value are
    /// not found, replaced or removed.
    /// </summary>
    const string EntryName = "Tordaria SimLink";

    /// <summary>The folders of the installed copies: MSFS 2020 Store and Steam, MSFS 2024 Store and Steam.</summary>
    static IEnumerable<string> Folders()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return new[]
        {
            Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache"),
            Path.Combine(roaming, "Microsoft Flight Simulator"),
            Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache"),
            Path.Combine(roaming, "Microsoft Flight Simulator 2024"),
        }.Where(Directory.Exists);
    }

    static IEnumerable<string> ExistingFiles() =>
        Folders().Select(f => Path.Combine(f, "exe.xml")).Where(File.Exists);

    /// <summary>
    /// Matching is exact and case-sensitive; an addon without a Name element casts to null and is
    /// never counted as ours.
    /// </summary>
    static IEnumerable<XElement> Ours(XDocument doc) =>
        doc.Root!.Elements("Launch.Addon").Where(a => (string?)a.Element("Name") == EntryName);

    public static bool IsEnabled() => ExistingFiles().Any(f => Ours(XDocument.Load(f)).Any());

    public static (bool ok, string msg) Set(bool on, string exePath)
    {
        var folders = Folders().ToList();
        if (folders.Count == 0) return (false, "Microsoft Flight Simulator was not found on this PC.");
        try
        {
            foreach (string folder in folders)
            {
                string file = Path.Combine(folder, "exe.xml");
                // Turning off skips folders with no exe.xml, so no file is created there; turning
                // on builds a new document for them.
                if (!File.Exists(file) && !on) continue;
                var doc = File.Exists(file) ? XDocument.Load(file) : new XDocument(
                    new XElement("SimBase.Document", new XAttribute("Type", "SimConnect"), new XAttribute("version", "1,0"),
                        new XElement("Descr", "Launch"), new XElement("Filename", "exe.xml"),
                        new XElement("Disabled", "False"), new XElement("Launch.ManualLoad", "False")));
                // Old entries go first so each file keeps at most one of ours; enabling twice
                // replaces the entry and its path instead of adding another.
                Ours(doc).Remove();
                if (on)
                    doc.Root!.Add(new XElement("Launch.Addon", new XElement("Name", EntryName), new XElement("Disabled", "False"),
                        new XElement("Path", exePath), new XElement("CommandLine", "--background")));
                // Each file is saved as soon as it is done, so an error part way returns failure
                // after earlier folders have already changed.
                doc.Save(file);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException)
        {
            return (false, "Couldn't update exe.xml: " + e.Message);
        }
        return (true, on ? "SimLink will start with Microsoft Flight Simulator." : "SimLink will no longer start with Microsoft Flight Simulator.");
    }

    /// <summary>Removes our entries that start another exe (an old copy of the program); returns how many.</summary>
    public static int RemoveStale(string exePath)
    {
        int removed = 0;
        foreach (string file in ExistingFiles())
        {
            var doc = XDocument.Load(file);
            // Paths compare ignoring case, and an entry with no Path casts to null and counts as
            // stale. Example: two files each holding one entry for another exe give 2, and files
            // with nothing stale are not rewritten.
            var stale = Ours(doc).Where(a => !string.Equals((string?)a.Element("Path"), exePath, StringComparison.OrdinalIgnoreCase)).ToList();
            if (stale.Count == 0) continue;
            stale.ForEach(a => a.Remove());
            doc.Save(file);
            removed += stale.Count;
        }
        return removed;
    }
}
