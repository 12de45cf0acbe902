/*
 * Tests that drive the app's sim client set up a Harness, write the sim state file that
 * SIM_STATE_FILE points at, then poll with Until, which pumps window messages, until the client
 * reacts. Results are read from the client's events and properties, or from Harness.Output: the
 * "SET ..." and "EVENT ..." lines the client prints to the captured standard output are how
 * commands sent to the sim are checked. Oooi and GsxState are tested directly, with no harness, by
 * feeding samples by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using static ObvoLio.Tests.Harness;

namespace ObvoLio.Tests;

public class SimTests
{
    [Fact]
    public void Connects_when_the_sim_runs_and_notices_it_quit()
    {
        using var h = new Harness();
        h.StartServer();
        using var app = h.LinkedApp();
        Assert.Equal("Linked · waiting for MSFS", app.StatusLine);
        h.State(Aircraft);
        Assert.True(Until(() => app.SimConnected));
        bool? up = null;
        // Subscribing only after the connection is up means the handler sees the drop and not the
        // connect.
        Sim(app).ConnectionChanged += u => up = u;
        // Deleting the state file is how the sim quitting is shown here.
        h.RemoveState();
        Assert.True(Until(() => up == false && app.StatusLine == "Linked · waiting for MSFS"));
    }

    [Fact]
    public void Position_skips_an_empty_sample_and_normalises_the_heading()
    {
        using var h = new Harness();
        // A sample at latitude 0 and longitude 0 still lets Extras arrive, but no Position may be
        // raised for it.
        h.State("TITLE = Airbus A320neo\nPLANE LATITUDE = 0\nPLANE LONGITUDE = 0\n");
        using var app = h.App();
        var sim = Sim(app);
        var got = new List<SimPosition>();
        sim.Position += got.Add;
        Assert.True(Until(() => sim.Extras != null));
        Assert.Empty(got);
        h.State(Aircraft);
        Assert.True(Until(() => got.Count > 0));
        var p = got[0];
        // Aircraft gives heading -10, which comes out as -10 + 360 = 350; OnGround is false
        // because the sample has no on-ground line.
        Assert.Equal((50.0379, 8.5622, 350.0, 250.0, 12000.0, false, "Airbus A320neo"), (p.Lat, p.Lon, p.Hdg, p.Gs, p.Alt, p.OnGround, p.Title));
    }

    [Fact]
    public void Oooi_latches_through_a_flight_and_clears_for_another_aircraft()
    {
        var o = new Oooi();
        o.NoteAircraft("A320");
        // Each Hold sends the same sample twice with a sleep between, so time-based conditions on
        // that phase can pass.
        void Hold(double seconds, bool onGround, double gs, bool brake)
        {
            var p = new SimPosition(50, 8, 0, gs, 0, onGround, "A320");
            var x = new SimExtras { ParkBrake = brake, EnginesRunning = 2 };
            o.Update(p, x);
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            o.Update(p, x);
        }
        var start = DateTime.UtcNow;
        Hold(2, true, 10, true);
        Assert.Null(o.Out);                      // the parking brake is still set
        // Rolling at 10 kt with the brake off for 5.1 s is needed before Out is set.
        Hold(5.1, true, 10, false);
        Assert.NotNull(o.Out);
        // Out is stamped with the first update of the rolling phase (about 2 s in), not with the
        // moment it was confirmed.
        Assert.True(o.Out >= start.AddSeconds(2) && o.Out < start.AddSeconds(3));   // when it began to roll
        // Airborne at 150 kt, then on the ground at 60 kt, then stopped with the brake set, latch
        // Off, On and In in that order.
        Hold(3.1, false, 150, false);
        Hold(3.1, true, 60, false);
        Hold(5.1, true, 0, true);
        Assert.True(o.Out < o.Off && o.Off < o.On && o.On < o.In);
        int version = o.Version;
        // A different aircraft title clears all four times and raises Version.
        o.NoteAircraft("B738");
        Assert.Equal(new DateTime?[] { null, null, null, null }, new[] { o.Out, o.Off, o.On, o.In });
        Assert.True(o.Version > version);
    }

    [Fact]
    public void Gsx_menu_and_tooltip_follow_the_sim_events()
    {
        using var h = new Harness();
        // A title line, twelve items, then a Facility line whose bracketed text becomes the gate.
        InstallGsx("Select handling\n" + string.Join("\n", Enumerable.Range(1, 12).Select(i => $"Item {i}")) + "\nFacility [Gate 12]\n",
            "Boarding complete\n");
        // COUATL_STARTED = 1 marks GSX as running in every sample of this test.
        const string Running = Aircraft + "L:FSDT_GSX_COUATL_STARTED = 1\n";
        h.State(Running);
        using var app = h.App();
        var sim = Sim(app);
        Assert.True(Until(() => sim.Gsx.Couatl && sim.Gsx.Gate == "Gate 12" && app.GsxLine == "ready (in-sim menu)"));
        h.State(Running + "EXTERNAL_SYSTEM_TOGGLE = 1\n");
        Assert.True(Until(() => sim.Gsx.MenuOpen));
        Assert.Equal("Select handling", sim.Gsx.Title);
        // Only the first 10 of the 12 menu items are kept.
        Assert.Equal(Enumerable.Range(1, 10).Select(i => $"Item {i}"), sim.Gsx.Items);
        // Toggle 2 closes the menu without writing any choice.
        h.State(Running + "EXTERNAL_SYSTEM_TOGGLE = 2\n");
        Assert.True(Until(() => !sim.Gsx.MenuOpen));
        Assert.DoesNotContain("MENU_CHOICE", h.Output);
        h.State(Running + "EXTERNAL_SYSTEM_TOGGLE = 1\n");
        Assert.True(Until(() => sim.Gsx.MenuOpen));
        // Toggle 3 closes the menu and writes choice -1.
        h.State(Running + "EXTERNAL_SYSTEM_TOGGLE = 3\n");
        Assert.True(Until(() => !sim.Gsx.MenuOpen && h.Output.Contains("SET L:FSDT_GSX_MENU_CHOICE = -1")));
        // EXTERNAL_SYSTEM_SET shows the tooltip file's text, with the event's value 8 as its
        // timeout.
        h.State(Running + "EXTERNAL_SYSTEM_SET = 8\n");
        Assert.True(Until(() => sim.Gsx.Tip == "Boarding complete"));
        Assert.Equal(8, sim.Gsx.TipTimeout);
    }

    [Fact]
    public void Gsx_services_count_only_past_their_threshold()
    {
        var g = new GsxState();
        int version = g.Version;
        // Thirteen service slots; SetServices returns true only when what counts changes, so
        // Version rises by exactly 2.
        var s = new double[13];
        // Slot 3 counts at 1 but not at 0.4; slot 12 counts at 50 but not at 49.
        s[3] = 0.4;
        Assert.False(g.SetServices(s));
        s[3] = 1;
        Assert.True(g.SetServices(s));
        s[12] = 49;
        Assert.False(g.SetServices(s));
        s[12] = 50;
        Assert.True(g.SetServices(s));
        Assert.Equal(version + 2, g.Version);
    }

    [Fact]
    public void Gsx_commands_write_the_lvars_and_keep_remote_control()
    {
        using var h = new Harness();
        h.State(Aircraft);
        using var app = h.App();
        var sim = Sim(app);
        Assert.True(Until(() => sim.Connected));
        sim.SetRemote(true);
        sim.GsxOpenMenu();
        sim.GsxChoose(2);
        // Choice 15 writes nothing, as the expected output shows, and GsxClose writes choice -1.
        sim.GsxChoose(15);
        sim.GsxClose();
        Assert.Equal(new[] { "SET L:FSDT_GSX_SET_REMOTECONTROL = 1", "EVENT EXTERNAL_SYSTEM_TOGGLE 4", "SET L:FSDT_GSX_MENU_OPEN = 1",
            "SET L:FSDT_GSX_MENU_CHOICE = 2", "SET L:FSDT_GSX_MENU_CHOICE = -1" }, h.Output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
        Assert.True(Until(() => sim.Gsx.Remote));
        // Once Remote is set, the sim reporting 0 makes the client write remote control = 1 a
        // second time.
        h.State(Aircraft + "L:FSDT_GSX_SET_REMOTECONTROL = 0\n");   // GSX drops remote control
        Assert.True(Until(() => h.Output.Split('\n').Count(l => l.Trim() == "SET L:FSDT_GSX_SET_REMOTECONTROL = 1") == 2));
    }

    [Fact]
    public void Com1_standby_tune_is_confirmed_by_the_aircraft()
    {
        using var h = new Harness();
        // Standby starts at 121800 kHz so the confirmed value must differ from it.
        h.State(Aircraft + "COM STANDBY FREQUENCY:1 = 121800\n");
        using var app = h.App();
        var sim = Sim(app);
        Assert.True(Until(() => sim.Connected));
        // The tune is given in Hz; the result echoes the id and reports 118275000 / 1000 = 118275
        // kHz.
        sim.TuneCom1Standby("t1", 118275000);
        Assert.True(Until(() => sim.LastTune != null));
        Assert.Equal(("t1", true, 118275), (sim.LastTune!.Id, sim.LastTune.Ok, sim.LastTune.GotKhz));
    }

    [Fact]
    public void Gate_position_comes_from_the_airports_parking()
    {
        using var h = new Harness();
        InstallGsx("Select handling\nFacility [Gate 12]\n", "");
        // Parking rows: the second has number 12, matching "Gate 12", with offsets 100 and -50
        // metres.
        h.State(Aircraft + "AIRPORT EDDF = 50.0333 8.5706\nTAXI_PARKING EDDF = 11 0 11 0 0\nTAXI_PARKING EDDF = 11 0 12 100 -50\n");
        using var app = h.App();
        var sim = Sim(app);
        Assert.True(Until(() => sim.Gsx.Gate == "Gate 12"));
        // Lowercase with spaces still matches EDDF, and the gate position appears only after
        // airports are set.
        sim.SetAirports(new[] { " eddf " });
        Assert.True(Until(() => sim.Gsx.GateLat != null));
        // 111320 m per degree: -50 m north moves latitude by about -0.000449 degrees, and 100 m
        // east is divided further by cos(latitude).
        Assert.Equal(50.0333 - 50 / 111320.0, sim.Gsx.GateLat!.Value, 9);
        Assert.Equal(8.5706 + 100 / (111320.0 * Math.Cos(50.0333 * Math.PI / 180)), sim.Gsx.GateLon!.Value, 9);
    }
}
