/*
 * Holds one position sample read from the sim as seven values set once by the constructor and
 * exposed only through get-only properties.
 */
namespace ObvoLio;

/// <summary>A position read from the sim.</summary>
public readonly struct SimPosition
{
    public SimPosition(double lat, double lon, double hdg, double gs, double alt, bool onGround, string title)
    { Lat = lat; Lon = lon; Hdg = hdg; Gs = gs; Alt = alt; OnGround = onGround; Title = title; }

    public double Lat { get; }
    public double Lon { get; }
    public double Hdg { get; }
    public double Gs { get; }
    public double Alt { get; }
    public bool OnGround { get; }
    public string Title { get; }
}
