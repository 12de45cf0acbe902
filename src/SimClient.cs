/*
 * Connects to the simulator through SimConnect and turns its data into positions, flight extras,
 * Gsx state and gate coordinates. TryConnect registers every data definition, sim event and
 * facility definition, and then subscribes to them. After that, each Pump call reads waiting
 * messages, and SimConnect runs OnData, OnEvent and the facility handlers inside that call.
 * Position samples feed Oooi and gate lookup, the 1 Hz extras feed Oooi and the COM tune check,
 * and parking records of up to four airports fill the spot cache that ResolveGate searches.
 * Disconnect drops the link and resets the Gsx flags, but _remoteWanted and _wantedApts stay and
 * are applied again by the next TryConnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;

namespace ObvoLio;

public sealed partial class SimClient : IDisposable
{
    /// <summary>
    /// SimConnect posts this message to _hwnd when data is waiting; it is WM_USER (0x0400) plus 2,
    /// and Pump is what then reads the messages.
    /// </summary>
    public const int WM_USER_SIMCONNECT = 0x0402;

    /// <summary>
    /// Reqs values come back as dwRequestID and select the branch in OnData.
    /// </summary>
    private enum Reqs { Pos, GsxCouatl, GsxRemote, GsxSvc, Ext }
    /// <summary>
    /// Defs values serve as data definition ids, and AptParking also serves as the facility
    /// definition id.
    /// </summary>
    private enum Defs { AptParking = 50, Pos, GsxCouatl, GsxMenuOpen, GsxMenuChoice, GsxRemote, GsxSvc, Ext }
    private enum Evts { ExtSet, ExtToggle, ComStbySetHz }
    /// <summary>
    /// Has no members; it only gives the enum type that RequestFacilityData wants for the numeric
    /// request ids taken from _facReq.
    /// </summary>
    private enum FacReq { }
    /// <summary>
    /// PriorityHighest is sent with GROUPID_IS_PRIORITY, so SimConnect reads the 1 as a priority
    /// and not as a group id.
    /// </summary>
    private enum Groups { PriorityHighest = 1, Gsx = 10 }

    /// <summary>
    /// Holds one double, which matches the single FLOAT64 "number" entry in each L:var definition.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct LVar { public double value; }

    /// <summary>
    /// Field order and packing must match the seven AddToDataDefinition calls for Defs.Pos in
    /// TryConnect, or the marshalled values land in the wrong fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct PosData
    {
        public double lat, lon, hdgTrue, groundSpeed, altitude, onGround;
        /// <summary>
        /// The 256 characters match the STRING256 type given for TITLE.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string title;
    }

    /// <summary>
    /// Matches the LATITUDE and LONGITUDE entries inside OPEN AIRPORT in the facility definition.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct FacApt
    {
        public double lat, lon;
    }

    /// <summary>
    /// Matches NAME, SUFFIX, NUMBER, BIAS_X and BIAS_Z, in that order, inside OPEN TAXI_PARKING.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct FacParking
    {
        public int name, suffix;
        public uint number;
        public float biasX, biasZ;
    }

    private readonly nint _hwnd;
    private SimConnect? _sc;
    /// <summary>
    /// The newest valid position; ResolveGate uses it to break ties and ReadExtras to feed Oooi.
    /// </summary>
    private SimPosition? _lastPos;
    /// <summary>
    /// Id of the tune waiting for confirmation; null means no tune is pending, and CheckTune then
    /// does nothing.
    /// </summary>
    private string? _tuneId;
    private int _tuneKhz;
    private DateTime _tuneAt;
    /// <summary>
    /// Outlives a disconnect, so TryConnect and the GsxRemote branch of OnData can apply it again.
    /// </summary>
    private bool _remoteWanted;

    /// <summary>
    /// All three events are raised inside Pump, on whatever thread calls it, because the SimConnect
    /// handlers run within ReceiveMessage.
    /// </summary>
    public event Action<SimPosition>? Position;
    public event Action<bool>? ConnectionChanged;
    public event Action? GsxChanged;

    /// <summary>
    /// Returns at once, and the outcome arrives later in LastTune: CheckTune compares the
    /// aircraft's standby frequency on each extras sample.
    /// </summary>
    public async void TuneCom1Standby(string id, int hz)
    {
        if (_sc == null) { LastTune = new TuneResult(id, false, 0, "Sim not connected"); return; }
        // The target is stored in kHz. For example, 118525000 Hz rounds to 118525 kHz, and the
        // clock starts for the 3 second timeout.
        _tuneId = id; _tuneKhz = (int)Math.Round(hz / 1000.0); _tuneAt = DateTime.UtcNow;
        try
        {
            _sc.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, Evts.ComStbySetHz,
                (uint)hz, Groups.PriorityHighest, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            // The event is sent a second time after 350 ms; the `?.` is needed because a
            // Disconnect during the await sets _sc to null.
            await Task.Delay(350);
            _sc?.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, Evts.ComStbySetHz,
                (uint)hz, Groups.PriorityHighest, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }
        catch (COMException e) { LastTune = new TuneResult(id, false, 0, e.Message); _tuneId = null; }
    }
    /// <summary>
    /// Runs once per extras sample (1 Hz). A standby value within 5 kHz counts as success, so
    /// 118530 matches a target of 118525; with no match after 3 seconds the tune is reported as
    /// rejected.
    /// </summary>
    private void CheckTune(SimExtras x)
    {
        if (_tuneId == null) return;
        double age = (DateTime.UtcNow - _tuneAt).TotalSeconds;
        if (Math.Abs(x.ComStbyKhz - _tuneKhz) <= 5)
        {
            LastTune = new TuneResult(_tuneId, true, x.ComStbyKhz);
            _tuneId = null;
        }
        else if (age > 3) { LastTune = new TuneResult(_tuneId, false, x.ComStbyKhz, "Aircraft didn't accept it"); _tuneId = null; }
    }

    /// <summary>
    /// Fed by OnData through NoteAircraft and by ReadExtras through Update.
    /// </summary>
    public Oooi Oooi { get; } = new();
    public SimExtras? Extras { get; private set; }
    public TuneResult? LastTune { get; private set; }
    /// <summary>
    /// Set only when the sim's open message arrives, so a true result from TryConnect can come
    /// before Connected turns true.
    /// </summary>
    public bool Connected { get; private set; }

    /// <summary>GSX Pro state read from its L:vars.</summary>
    public GsxState Gsx { get; } = new();
    // Parking spots per airport: key -> lat/lon, cached for the session.
    private sealed class AptParking
    {
        public double Lat, Lon;
        /// <summary>
        /// Each entry is a GateKey-normalised spot name and its latitude and longitude.
        /// </summary>
        public readonly List<(string, double, double)> Spots = new();
    }
    private readonly Dictionary<string, AptParking> _aptCache = new();
    /// <summary>
    /// Records the airports that have a request in flight. An entry stays after its data arrives,
    /// which keeps RequestAirport from asking again until TryConnect clears these maps.
    /// </summary>
    private readonly Dictionary<string, AptParking> _aptPending = new();
    /// <summary>
    /// Maps each facility request id back to its ICAO code, so the data handlers can find the
    /// airport.
    /// </summary>
    private readonly Dictionary<uint, string> _aptByReq = new();
    private string[] _wantedApts = Array.Empty<string>();
    /// <summary>
    /// Each request takes the next number, so the first id is 1001.
    /// </summary>
    private uint _facReq = 1000;
    /// <summary>
    /// The gate key last reported missing, so the miss is logged once per key and not on every
    /// sample.
    /// </summary>
    private string _lastMiss = "";

    /// <summary>Airports of the current flight (up to four). Their parking is cached for the session;
    /// requesting the same ICAO twice is free.</summary>
    public void SetAirports(IEnumerable<string> icaos)
    {
        // Codes are trimmed and uppercased, null becomes "", and anything not 3 or 4 characters
        // long is dropped. For example, [" eddf", "EDDF", null, "X"] gives ["EDDF"].
        var list = icaos.Select(i => (i ?? "").Trim().ToUpperInvariant())
            .Where(i => i.Length is >= 3 and <= 4).Distinct().Take(4).ToArray();
        // The comparison is ordered, so the same airports in a new order count as a change;
        // RequestAirport then skips the ones it already has.
        if (list.SequenceEqual(_wantedApts)) return;
        _wantedApts = list;
        Program.Log("Flight airports: " + string.Join(",", list) + (_sc == null ? " (sim not connected yet)" : ""));
        foreach (string i in list) RequestAirport(i);
    }
    private void RequestAirport(string icao)
    {
        // Does nothing while disconnected, because TryConnect asks again for every entry in
        // _wantedApts once a link exists.
        if (_sc == null || _aptCache.ContainsKey(icao) || _aptPending.ContainsKey(icao)) return;
        try
        {
            uint req = ++_facReq;
            _aptPending[icao] = new AptParking();
            _aptByReq[req] = icao;
            _sc.RequestFacilityData(Defs.AptParking, (FacReq)req, icao, "");
            Program.Log("Requested parking data for " + icao);
        }
        catch (COMException e) { _aptPending.Remove(icao); Program.Log("Parking request for " + icao + " failed: " + e.Message); }
    }

    private void OnFacilityData(SimConnect sender, SIMCONNECT_RECV_FACILITY_DATA d)
    {
        // Ignores records for unknown request ids and for requests whose pending entries
        // TryConnect has cleared.
        if (!_aptByReq.TryGetValue(d.UserRequestId, out string? icao) || !_aptPending.TryGetValue(icao, out AptParking? apt))
            return;
        try
        {
            // The parking positions below are offsets from apt.Lat and apt.Lon, which this airport
            // record sets.
            if (d.Type == (uint)SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT)   // airport position
            {
                var ap = (FacApt)d.Data[0];
                apt.Lat = ap.lat; apt.Lon = ap.lon;
            }
            else if (d.Type == (uint)SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING)
            {
                var p = (FacParking)d.Data[0];
                // Indexes 0 to 11 map to this table. Any other index yields null from
                // ElementAtOrDefault, which becomes "".
                string name = new[] { "", "Parking", "N Parking", "NE Parking", "NW Parking", "SE Parking",
                    "S Parking", "SW Parking", "W Parking", "E Parking", "Dock", "Gate" }.ElementAtOrDefault(p.name) ?? "";
                // Indexes 12 to 37 become gate letters; for example, 14 gives "Gate C".
                if (p.name >= 12 && p.name <= 37) name = "Gate " + (char)('A' + p.name - 12);
                // A suffix from 1 to 26 adds a letter, so number 12 with suffix 2 gives "12B".
                string num = p.number + (p.suffix > 0 && p.suffix <= 26 ? ((char)('A' + p.suffix - 1)).ToString() : "");
                // The biases are treated as metres north and east, at 111320 m per degree. For
                // example, a BIAS_Z of 556.6 adds 0.005 degrees of latitude.
                double lat = apt.Lat + p.biasZ / 111320.0;
                // Degrees of longitude shrink with the cosine of latitude: at latitude 60, cos is
                // 0.5, so a BIAS_X of 556.6 adds 0.01 degrees.
                double lon = apt.Lon + p.biasX / (111320.0 * Math.Cos(apt.Lat * Math.PI / 180.0));
                // The key is normalised, so "Gate C 12B" is stored as "GATEC12B".
                apt.Spots.Add((GateKey(name + " " + num), lat, lon));
            }
        }
        catch (Exception e) { Program.Log("Facility data error: " + e.Message); }
        // The cache takes the same object as the pending entry, so spots that arrive later for
        // that airport still show up in the cache.
        if (apt.Spots.Count > 0 && !_aptCache.ContainsKey(icao)) _aptCache[icao] = apt;
        // Runs after every record, so the gate position can settle as more spots arrive.
        ResolveGate();
    }

    /// <summary>Uppercase letters and digits only, so spellings of the same gate compare equal.</summary>
    private static string GateKey(string s) =>
        Regex.Replace((s ?? "").ToUpperInvariant(), "[^A-Z0-9]", "");

    /// <summary>Looks up the gate GSX assigned among the cached parking spots, takes the one
    /// nearest to the aircraft and passes its position on.</summary>
    private void ResolveGate()
    {
        // No gate assigned means there is nothing to look up.
        if (string.IsNullOrEmpty(Gsx.Gate)) return;
        string key = GateKey(Gsx.Gate);
        SimPosition? pos = _lastPos;
        (double lat, double lon)? best = null;
        double bestDist = double.MaxValue;
        foreach (AptParking p in _aptCache.Values)
            foreach (var (k, la, lo) in p.Spots)
                if (k == key)
                {
                    // The distance is the sum of the absolute degree differences, which is enough
                    // to pick the nearest of several spots with the same key. With no position
                    // every distance is 0, and the first match wins.
                    double d = pos == null ? 0 : Math.Abs(la - pos.Value.Lat) + Math.Abs(lo - pos.Value.Lon);
                    if (d < bestDist) { bestDist = d; best = (la, lo); }
                }
        // The miss is logged only when some airport is cached and the key differs from the last
        // logged miss.
        if (best == null) { if (_aptCache.Count > 0 && _lastMiss != key) { _lastMiss = key; Program.Log("Gate '" + Gsx.Gate + "' not found in parking of " + string.Join(",", _aptCache.Select(kv => kv.Key + "(" + kv.Value.Spots.Count + ")"))); } return; }
        // The position is logged only when the latitude differs from the one already stored in
        // Gsx.
        if (Gsx.GateLat != best.Value.lat) Program.Log($"Gate '{Gsx.Gate}' at {best.Value.lat:0.000000},{best.Value.lon:0.000000}");
        if (best.HasValue)
        {
            Gsx.SetGatePos(best.Value.lat, best.Value.lon);
            GsxChanged?.Invoke();
        }
    }

    /// <summary>
    /// Only stores the window handle; nothing connects until TryConnect.
    /// </summary>
    public SimClient(nint hwnd) { _hwnd = hwnd; }

    public bool TryConnect()
    {
        // A live connection is reused; on COMException a half-built one is disposed and _sc reset
        // so the next call can retry.
        if (_sc != null) return true;
        try
        {
            // Throws COMException when no sim is running; the catch below then disposes the client
            // and returns false.
            _sc = new SimConnect("Tordaria SimLink", _hwnd, WM_USER_SIMCONNECT, null, 0);
            _sc.OnRecvOpen += (_, _) => { Connected = true; ConnectionChanged?.Invoke(true); };
            _sc.OnRecvQuit += (_, _) => Disconnect();
            // Exceptions reported by the sim are dropped.
            _sc.OnRecvException += (_, _) => { };
            _sc.OnRecvSimobjectData += OnData;
            _sc.OnRecvEvent += OnEvent;
            _sc.OnRecvFacilityData += OnFacilityData;
            // Only logs the number of spots loaded for the airport at the end of its data.
            _sc.OnRecvFacilityDataEnd += (_, e) => { if (_aptByReq.TryGetValue(e.RequestId, out var i) && _aptPending.TryGetValue(i, out var a)) { Program.Log($"{i}: {a.Spots.Count} parking spots loaded"); } };

            // Aircraft position, heading: 1 Hz
            _sc.AddToDataDefinition(Defs.Pos, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            // These entries must stay in the same order as the PosData fields.
            _sc.AddToDataDefinition(Defs.Pos, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(Defs.Pos, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(Defs.Pos, "GROUND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(Defs.Pos, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(Defs.Pos, "SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.FLOAT64, 0f, SimConnect.SIMCONNECT_UNUSED);
            _sc.AddToDataDefinition(Defs.Pos, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0f, SimConnect.SIMCONNECT_UNUSED);
            // Binds the definition to PosData, so OnData can cast dwData[0] to that struct.
            _sc.RegisterDataDefineStruct<PosData>(Defs.Pos);
            // Sent every second, as Reqs.Pos.
            _sc.RequestDataOnSimObject(Reqs.Pos, Defs.Pos, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

            // Flight state for the OOOI engine – 1 Hz.
            foreach (var (name, unit) in ExtVars) DefineV(Defs.Ext, name, unit, SIMCONNECT_DATATYPE.FLOAT64);
            // ExtData must have one double per ExtVars entry, in the same order.
            _sc.RegisterDataDefineStruct<ExtData>(Defs.Ext);
            _sc.RequestDataOnSimObject(Reqs.Ext, Defs.Ext, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

            // --- tuning the aircraft's COM 1 standby.
            _sc.MapClientEventToSimEvent(Evts.ComStbySetHz, "COM_STBY_RADIO_SET_HZ");

            // FSDreamTeam GSX Pro via its L:vars
            foreach (var (d, n) in new[] {
                (Defs.GsxCouatl, "L:FSDT_GSX_COUATL_STARTED"), (Defs.GsxMenuOpen, "L:FSDT_GSX_MENU_OPEN"),
                (Defs.GsxMenuChoice, "L:FSDT_GSX_MENU_CHOICE"), (Defs.GsxRemote, "L:FSDT_GSX_SET_REMOTECONTROL") })
            {
                // Each L:var gets its own definition, so it can be read or written on its own
                // through SetLVar.
                DefineV(d, n, "number", SIMCONNECT_DATATYPE.FLOAT64);
                _sc.RegisterDataDefineStruct<LVar>(d);
            }
            foreach (var (n, u) in SvcVars) DefineV(Defs.GsxSvc, n, u, SIMCONNECT_DATATYPE.FLOAT64);
            _sc.RegisterDataDefineStruct<SvcData>(Defs.GsxSvc);
            // With the CHANGED flag, a sample is sent only when some service value has changed
            // since the last one.
            _sc.RequestDataOnSimObject(Reqs.GsxSvc, Defs.GsxSvc, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);

            _sc.MapClientEventToSimEvent(Evts.ExtSet, "EXTERNAL_SYSTEM_SET");
            _sc.MapClientEventToSimEvent(Evts.ExtToggle, "EXTERNAL_SYSTEM_TOGGLE");
            // The false argument lets the event carry on to other clients after this one is
            // notified.
            _sc.AddClientEventToNotificationGroup(Groups.Gsx, Evts.ExtSet, false);
            _sc.AddClientEventToNotificationGroup(Groups.Gsx, Evts.ExtToggle, false);
            _sc.SetNotificationGroupPriority(Groups.Gsx, SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST);

            // Checked every visual frame but sent only on change, so OnData sees each flip of
            // these L:vars soon after it happens.
            _sc.RequestDataOnSimObject(Reqs.GsxCouatl, Defs.GsxCouatl, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
            _sc.RequestDataOnSimObject(Reqs.GsxRemote, Defs.GsxRemote, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.VISUAL_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);

            // Parking spots of the flight's airports, for the position of the GSX gate.
            foreach (string n in new[] { "OPEN AIRPORT", "LATITUDE", "LONGITUDE", "OPEN TAXI_PARKING", "NAME", "SUFFIX",
                "NUMBER", "BIAS_X", "BIAS_Z", "CLOSE TAXI_PARKING", "CLOSE AIRPORT" })
                _sc.AddToFacilityDefinition(Defs.AptParking, n);
            // Each record type gets its own struct, and OnFacilityData picks the cast by d.Type.
            _sc.RegisterFacilityDataDefineStruct<FacApt>(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT);
            _sc.RegisterFacilityDataDefineStruct<FacParking>(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING);
            // A new connection starts with empty parking maps and asks again for the current
            // flight's airports.
            _aptCache.Clear(); _aptPending.Clear(); _aptByReq.Clear();
            foreach (string a in _wantedApts) RequestAirport(a);

            Gsx.FindFiles();
            // Applies a remote-control wish that was made while disconnected or before a
            // reconnect.
            if (_remoteWanted) SetRemote(true);
            return true;
        }
        catch (COMException) { try { _sc?.Dispose(); } catch { } _sc = null; return false; }
    }

    /// <summary>
    /// Branches on the request id, and each branch casts dwData[0] to the struct bound to that
    /// request's definition.
    /// </summary>
    private void OnData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        switch ((Reqs)data.dwRequestID)
        {
            case Reqs.Pos:
            {
                var d = (PosData)data.dwData[0];
                // Coordinates near 0,0 are treated as "no aircraft yet" and dropped before they
                // reach any consumer.
                if (Math.Abs(d.lat) < 0.0001 && Math.Abs(d.lon) < 0.0001) return;  // no aircraft data yet
                // Brings any heading into the range 0 to 360: -10 becomes 350 and 370 becomes 10.
                double hdg = ((d.hdgTrue % 360) + 360) % 360;
                var pos = new SimPosition(d.lat, d.lon, hdg, Math.Max(0, d.groundSpeed),
                    d.altitude, d.onGround >= 0.5, d.title ?? "");
                _lastPos = pos;
                Oooi.NoteAircraft(pos.Title);
                // The gate poll runs on the 1 Hz position tick; a true result triggers a fresh
                // lookup and notifies listeners.
                if (Gsx.PollGate()) { ResolveGate(); GsxChanged?.Invoke(); }
                Position?.Invoke(pos);
                break;
            }
            case Reqs.Ext: ReadExtras((ExtData)data.dwData[0]); break;
            case Reqs.GsxCouatl:
            {
                bool c = ((LVar)data.dwData[0]).value != 0;
                // Listeners hear only about a real change in this flag.
                if (c != Gsx.Couatl) { Gsx.Couatl = c; Gsx.Touch(); GsxChanged?.Invoke(); }
                break;
            }
            case Reqs.GsxRemote:
            {
                // If remote control dropped while we want it, set it again.
                bool r = ((LVar)data.dwData[0]).value != 0;
                Gsx.Remote = r;
                // Writes the L:var back to 1 whenever it drops to 0 while remote control is
                // wanted.
                if (!r && _remoteWanted) SetLVar(Defs.GsxRemote, 1);
                Gsx.Touch();
                GsxChanged?.Invoke();
                break;
            }
            case Reqs.GsxSvc:
            {
                var s = (SvcData)data.dwData[0];
                // The order of this array follows SvcVars, so SetServices gets the 13 values by
                // position.
                if (Gsx.SetServices(new[] { s.deboard, s.catering, s.refuel, s.board, s.departure, s.deice,
                        s.pax, s.paxBoarded, s.paxDeboarded, s.cargoBoardPct, s.cargoDeboardPct, s.fuelHose, s.fobLbs }))
                    GsxChanged?.Invoke();
                break;
            }
        }
    }

    /// <summary>EXTERNAL_SYSTEM_SET shows a GSX tooltip, EXTERNAL_SYSTEM_TOGGLE drives the GSX menu.</summary>
    private void OnEvent(SimConnect sender, SIMCONNECT_RECV_EVENT e)
    {
        switch ((Evts)e.uEventID)
        {
            // 1 = toggle the menu, 2 = hide it, 3 = hide it and cancel the GSX menu.
            case Evts.ExtToggle:
                // Other data values change no menu state but still raise GsxChanged.
                switch (e.dwData)
                {
                    case 1: if (!Gsx.MenuOpen) Gsx.LoadMenu(); else Gsx.HideMenu(); break;
                    case 2: Gsx.HideMenu(); break;
                    // Writing -1 to the menu-choice L:var goes along with hiding the menu.
                    case 3: Gsx.HideMenu(); SetLVar(Defs.GsxMenuChoice, -1); break;
                }
                GsxChanged?.Invoke();
                break;
            case Evts.ExtSet:
                // The event's data value is passed on as the tooltip id.
                Gsx.LoadTooltip((int)e.dwData);
                GsxChanged?.Invoke();
                break;
        }
    }

    /// <summary>Asks GSX for remote control or releases it; the wish is applied again on reconnect.</summary>
    public void SetRemote(bool on)
    {
        // The wish is saved before the connection check, so it is applied later if there is no
        // link now.
        _remoteWanted = on;
        if (_sc == null) return;
        SetLVar(Defs.GsxRemote, on ? 1 : 0);
        if (on)
        {
            try
            {
                // Sends the toggle event with data value 4, a value OnEvent's switch has no case
                // for. A failed send is ignored.
                _sc.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    Evts.ExtToggle, 4,
                    Groups.PriorityHighest, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }
            catch (COMException) { }
        }
        else if (Gsx.MenuOpen) { Gsx.HideMenu(); GsxChanged?.Invoke(); }
    }
    public bool RemoteWanted => _remoteWanted;
    public void GsxOpenMenu() => SetLVar(Defs.GsxMenuOpen, 1);
    public void GsxClose() { Gsx.HideMenu(); SetLVar(Defs.GsxMenuChoice, -1); GsxChanged?.Invoke(); }

    public async void GsxChoose(int choice)
    {
        // Choices outside 0 to 14 are ignored.
        if (choice is < 0 or > 14) return;
        if (choice == 14)
        {
            // For choice 14, the menu is opened first and the choice is written 500 ms later.
            // Other choices hide the menu and write the choice at once.
            SetLVar(Defs.GsxMenuOpen, 1);
            await Task.Delay(500);
            SetLVar(Defs.GsxMenuChoice, choice);
            Gsx.HideMenu();
        }
        else { Gsx.HideMenu(); SetLVar(Defs.GsxMenuChoice, choice); }
        GsxChanged?.Invoke();
    }
    /// <summary>
    /// Does nothing when disconnected, and COM failures are dropped.
    /// </summary>
    private void SetLVar(Defs def, double value)
    {
        try { _sc?.SetDataOnSimObject(def, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, new LVar { value = value }); }
        catch (COMException) { }
    }
    // GSX service states, passenger and cargo counts, fuel on board
    private static readonly (string name, string unit)[] SvcVars =
    {
        ("L:FSDT_GSX_DEBOARDING_STATE", "number"), ("L:FSDT_GSX_CATERING_STATE", "number"),
        ("L:FSDT_GSX_REFUELING_STATE", "number"), ("L:FSDT_GSX_BOARDING_STATE", "number"),
        ("L:FSDT_GSX_DEPARTURE_STATE", "number"), ("L:FSDT_GSX_DEICING_STATE", "number"),
        ("L:FSDT_GSX_NUMPASSENGERS", "number"), ("L:FSDT_GSX_NUMPASSENGERS_BOARDING_TOTAL", "number"),
        ("L:FSDT_GSX_NUMPASSENGERS_DEBOARDING_TOTAL", "number"), ("L:FSDT_GSX_BOARDING_CARGO_PERCENT", "number"),
        ("L:FSDT_GSX_DEBOARDING_CARGO_PERCENT", "number"), ("L:FSDT_GSX_FUELHOSE_CONNECTED", "number"),
        ("FUEL TOTAL QUANTITY WEIGHT", "pounds"),
    };

    /// <summary>
    /// Fields follow SvcVars one for one: 12 L:vars and then the fuel weight.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct SvcData
    {
        public double deboard, catering, refuel, board, departure, deice, pax, paxBoarded, paxDeboarded,
            cargoBoardPct, cargoDeboardPct, fuelHose, fobLbs;
    }

    // --- extras for the OOOI engine: 1 Hz, one request

    private static readonly (string name, string unit)[] ExtVars =
    {
        ("INDICATED ALTITUDE", "feet"), ("PRESSURE ALTITUDE", "feet"), ("AIRSPEED INDICATED", "knots"),
        ("VERTICAL SPEED", "feet per minute"),
        ("PLANE ALT ABOVE GROUND", "feet"), ("BRAKE PARKING POSITION", "bool"),
        ("ENG COMBUSTION:1", "bool"), ("ENG COMBUSTION:2", "bool"), ("ENG COMBUSTION:3", "bool"),
        ("ENG COMBUSTION:4", "bool"), ("LIGHT BEACON", "bool"), ("LIGHT NAV", "bool"),
        ("LIGHT STROBE", "bool"), ("LIGHT LANDING", "bool"), ("LIGHT TAXI", "bool"),
        ("LIGHT LOGO", "bool"), ("CABIN SEATBELTS ALERT SWITCH", "bool"), ("GEAR HANDLE POSITION", "bool"),
        ("FLAPS HANDLE INDEX", "number"), ("SPOILERS ARMED", "bool"), ("TRANSPONDER STATE:1", "number"),
        ("APU PCT RPM", "percent"), ("ELECTRICAL MASTER BATTERY", "bool"), ("AMBIENT WIND DIRECTION", "degrees"),
        ("AMBIENT WIND VELOCITY", "knots"), ("AMBIENT TEMPERATURE", "celsius"), ("TOTAL AIR TEMPERATURE", "celsius"),
        ("SEA LEVEL PRESSURE", "millibars"), ("COM ACTIVE FREQUENCY:1", "kHz"), ("COM STANDBY FREQUENCY:1", "kHz"),
    };

    /// <summary>
    /// There are 30 doubles, one per ExtVars entry in the same order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct ExtData
    {
        public double indAlt, pressAlt, ias, vs, agl, parkBrake, eng1, eng2, eng3, eng4, beacon, nav, strobe,
            landing, taxi, logo, belts, gearHandle, flapsIdx, spoilersArmed, xpdrState, apuRpm, battery,
            windDir, windKt, oatC, tatC, slpMb, comActKhz, comStbyKhz;
    }

    /// <summary>
    /// Flags count as on at 0.5 or above, and the APU counts as on above 90 percent. EnginesRunning
    /// counts combustion flags, so engines 1 and 2 lit gives 2.
    /// </summary>
    private void ReadExtras(ExtData x)
    {
        var ex = new SimExtras
        {
            IndAlt = x.indAlt, PressAlt = x.pressAlt, Ias = x.ias, Vs = x.vs, Agl = x.agl,
            ParkBrake = x.parkBrake >= 0.5,
            EnginesRunning = (x.eng1 >= 0.5 ? 1 : 0) + (x.eng2 >= 0.5 ? 1 : 0) + (x.eng3 >= 0.5 ? 1 : 0) + (x.eng4 >= 0.5 ? 1 : 0),
            Beacon = x.beacon >= 0.5, Nav = x.nav >= 0.5, Strobe = x.strobe >= 0.5, Landing = x.landing >= 0.5, Taxi = x.taxi >= 0.5,
            Logo = x.logo >= 0.5, Belts = x.belts >= 0.5, GearDown = x.gearHandle >= 0.5, FlapsIdx = (int)Math.Round(x.flapsIdx),
            SpoilersArmed = x.spoilersArmed >= 0.5, XpdrState = (int)Math.Round(x.xpdrState), ApuOn = x.apuRpm > 90, Battery = x.battery >= 0.5,
            WindDir = x.windDir, WindKt = x.windKt, OatC = x.oatC, TatC = x.tatC, SlpMb = x.slpMb,
            ComActKhz = (int)Math.Round(x.comActKhz), ComStbyKhz = (int)Math.Round(x.comStbyKhz),
        };
        Extras = ex;
        // Oooi is updated only once a position exists.
        if (_lastPos is { } p) Oooi.Update(p, ex);
        // This is the only caller of CheckTune, so a pending tune resolves at the extras rate.
        CheckTune(ex);
    }

    private void DefineV(Defs def, string name, string units, SIMCONNECT_DATATYPE type)
    {
        // The `!` holds because DefineV is called only inside TryConnect, after _sc is assigned.
        _sc!.AddToDataDefinition(def, name, units, type, 0f, SimConnect.SIMCONNECT_UNUSED);
    }

    public void Pump()
    {
        // A COM failure while reading is taken as a lost link.
        try { _sc?.ReceiveMessage(); }
        catch (COMException) { Disconnect(); }
    }

    public void Disconnect()
    {
        bool was = Connected;
        // Remote control is released while the link still exists, but _remoteWanted is kept so the
        // next TryConnect can request it again.
        if (_sc != null && _remoteWanted) SetLVar(Defs.GsxRemote, 0);
        try { _sc?.Dispose(); } catch { }
        _sc = null;
        Connected = false;
        Gsx.Couatl = false;
        Gsx.Remote = false;
        Gsx.HideMenu();
        Gsx.Touch();
        // Listeners hear of the loss only if the open message had arrived, so repeated calls
        // report it once.
        if (was) ConnectionChanged?.Invoke(false);
    }

    public void Dispose() { Disconnect(); }
}
