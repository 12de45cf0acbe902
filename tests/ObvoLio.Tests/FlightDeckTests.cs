using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Xunit;
using static ObvoLio.Tests.Harness;

namespace ObvoLio.Tests;

public class FlightDeckTests
{
    [Fact]
    public void Links_with_the_servers_code_only()
    {
        using var h = new Harness();
        h.StartServer();
        using var app = h.App();
        // "000000" cannot match, because the server draws codes from letters and the digits 2 to
        // 9; the server's own error text comes back.
        Assert.Equal((false, "Unknown or expired code"), Wait(app.LinkAsync("000000")));
        Assert.False(app.Paired);
        Assert.Equal((true, "Linked as Test Pilot"), Wait(app.LinkAsync(h.Server!.Code)));
        Assert.True(app.Paired);
        Assert.Equal("Test Pilot", app.PilotName);
        // Once the server is closed, any code fails at the connection, so the message carries the
        // reachability prefix instead of a server error.
        h.Server.Dispose();
        Assert.StartsWith("Can't reach FlightDeck: ", Wait(app.LinkAsync("ABCDEF")).msg);
    }

    [Fact]
    public void Unlink_forgets_the_token_here_and_on_the_server()
    {
        using var h = new Harness();
        h.StartServer();
        using var app = h.LinkedApp();
        // The token is read before unlinking so it can be replayed to the server afterwards.
        string token = Settings.Load().GetToken()!;
        Wait(app.UnlinkAsync());
        Assert.False(app.Paired);
        Assert.Null(Settings.Load().GetToken());
        using var http = new HttpClient();
        // A raw push with the revoked token must get 401, which shows that revoke reached the
        // server and did not only clear local settings.
        var push = new HttpRequestMessage(HttpMethod.Post, h.ServerUrl) { Content = new StringContent("{}") };
        push.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.Unauthorized, Wait(http.SendAsync(push)).StatusCode);
    }

    [Fact]
    public void Streams_the_sims_position_while_linked()
    {
        using var h = new Harness();
        h.StartServer();
        h.State(Aircraft);
        using var app = h.LinkedApp();
        Assert.True(Until(() => app.StatusLine == "LIVE · 12000 ft · 250 kt"));
        Assert.Contains("PUSH 50.0379,8.5622 hdg 350 250 kt 12000 ft \"Airbus A320neo\"", h.Output);
    }

    [Fact]
    public void Tablet_commands_reach_the_sim()
    {
        using var h = new Harness();
        h.StartServer();
        h.State(Aircraft + "COM STANDBY FREQUENCY:1 = 121800\n");
        using var app = h.LinkedApp();
        Assert.True(Until(() => app.Live));
        h.Server!.Tablet("choose 3");
        h.Server.Tablet("tune 118275000");
        h.Server.Tablet("airports EDDF");
        Assert.True(Until(() => h.Output.Contains("SET L:FSDT_GSX_MENU_CHOICE = 3")));
        // Remote control has to be switched on before the menu choice is written; comparing the
        // positions of the two SET lines checks that order.
        Assert.True(h.Output.IndexOf("SET L:FSDT_GSX_SET_REMOTECONTROL = 1") < h.Output.IndexOf("SET L:FSDT_GSX_MENU_CHOICE = 3"));
        // 118275000 Hz goes out as an event and is read back as 118275 kHz; the next push reports
        // it under tune-1, the first tune the server numbered.
        Assert.True(Until(() => h.Output.Contains("| tune tune-1 ok 118275 kHz")));
        // The airports list from the reply shows up in the program's log file, not in the console
        // output.
        Assert.Contains("Flight airports: EDDF", File.ReadAllText(Path.Combine(LocalData, "ObvoLio", "log.txt")));
    }

    [Fact]
    public void A_push_after_FlightDeck_unlinked_this_PC_clears_the_link()
    {
        using var h = new Harness();
        h.StartServer();
        var settings = Settings.Load();
        var up = new Uploader(settings);
        Assert.True(Wait(up.ClaimAsync(h.Server!.Code)).ok);
        // The server forgets every token, so the next push is answered with 401.
        h.Server.Tablet("unlink");
        bool unpaired = false;
        up.Unpaired += () => unpaired = true;
        Wait(up.PushAsync(new SimPosition(50, 8, 0, 0, 0, true, "A320"), new GsxState(), new SimClient(IntPtr.Zero)));
        Assert.True(unpaired);
        Assert.Null(settings.GetToken());
        // PushAsync saves after clearing, so both the live object and a fresh load from disk must
        // have no token.
        Assert.Null(Settings.Load().GetToken());
    }

    [Fact]
    public void A_failed_push_is_kept_as_the_last_error()
    {
        using var h = new Harness();
        // Claiming still works because Beside swaps only the last path segment, but the push path
        // is one the server does not serve, so the push gets 404.
        h.StartServer("elsewhere");
        var up = new Uploader(Settings.Load());
        Assert.True(Wait(up.ClaimAsync(h.Server!.Code)).ok);
        var p = new SimPosition(50, 8, 0, 0, 0, true, "A320");
        var sim = new SimClient(IntPtr.Zero);
        Wait(up.PushAsync(p, sim.Gsx, sim));
        Assert.Equal("HTTP 404", up.LastError);
        // A push that never succeeded leaves LastOk at DateTime's default.
        Assert.Equal(default, up.LastOk);
        h.Server.Dispose();
        // With the server closed, the push fails at the connection, and LastError then holds the
        // exception's message instead of a status code.
        Wait(up.PushAsync(p, sim.Gsx, sim));
        Assert.NotNull(up.LastError);
        Assert.NotEqual("HTTP 404", up.LastError);
    }
}
