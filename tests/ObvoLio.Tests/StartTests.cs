/*
 * Checks that a freshly emptied profile gives an unlinked app with the not-linked status line.
 */
using Xunit;

namespace ObvoLio.Tests;

public class StartTests
{
    [Fact]
    public void A_new_profile_starts_unlinked()
    {
        using var h = new Harness();
        using var app = h.App();
        Assert.False(app.Paired);
        Assert.Equal("Not linked to FlightDeck", app.StatusLine);
    }
}
