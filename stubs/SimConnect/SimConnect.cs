// Stand-in for MSFS's managed SimConnect API (Microsoft.FlightSimulator.SimConnect), which ships only with
// the MSFS SDK for Windows and needs a running sim. It plays the sim from the text file named by
// SIM_STATE_FILE, one "NAME = value" a line, and holds only what src/SimClient.cs calls. On Windows the
// MSFS SDK's real Microsoft.FlightSimulator.SimConnect.dll takes its place.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { FLOAT64, STRING256 }
public enum SIMCONNECT_PERIOD { SECOND, VISUAL_FRAME }
public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT, CHANGED }
public enum SIMCONNECT_EVENT_FLAG { GROUPID_IS_PRIORITY }
public enum SIMCONNECT_DATA_SET_FLAG { DEFAULT }
public enum SIMCONNECT_FACILITY_DATA_TYPE { AIRPORT, TAXI_PARKING }

public class SIMCONNECT_RECV { }
public class SIMCONNECT_RECV_SIMOBJECT_DATA { public uint dwRequestID; public object[] dwData = new object[1]; }
public class SIMCONNECT_RECV_EVENT { public uint uEventID, dwData; }
public class SIMCONNECT_RECV_FACILITY_DATA { public uint UserRequestId, Type; public object[] Data = new object[1]; }
public class SIMCONNECT_RECV_FACILITY_DATA_END { public uint RequestId; }

public delegate void RecvHandler<T>(SimConnect sender, T data);

public sealed class SimConnect : IDisposable
{
    public const uint SIMCONNECT_OBJECT_ID_USER = 0, SIMCONNECT_UNUSED = uint.MaxValue, SIMCONNECT_GROUP_PRIORITY_HIGHEST = 1;

    public event RecvHandler<SIMCONNECT_RECV>? OnRecvOpen, OnRecvQuit, OnRecvException;
    public event RecvHandler<SIMCONNECT_RECV_SIMOBJECT_DATA>? OnRecvSimobjectData;
    public event RecvHandler<SIMCONNECT_RECV_EVENT>? OnRecvEvent;
    public event RecvHandler<SIMCONNECT_RECV_FACILITY_DATA>? OnRecvFacilityData;
    public event RecvHandler<SIMCONNECT_RECV_FACILITY_DATA_END>? OnRecvFacilityDataEnd;

    sealed class Request { public Enum Def = null!; public bool Changed; public string? Last; }

    static readonly MethodInfo WndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!;

    readonly string _file;
    readonly IntPtr _hwnd;
    readonly int _msg;
    readonly System.Threading.Timer _timer;
    /// <summary>Messages waiting for ReceiveMessage; also the lock for all state below.</summary>
    readonly Queue<Action> _inbox = new();
    readonly List<(string name, string value)> _lines = new();
    /// <summary>Variable values: the file's, with the program's writes on top until the next read.</summary>
    readonly Dictionary<string, string> _values = new();
    readonly Dictionary<Enum, List<string>> _defs = new();
    readonly Dictionary<Enum, Type> _structs = new();
    readonly Dictionary<Enum, Request> _requests = new();
    readonly Dictionary<string, Enum> _events = new();
    readonly HashSet<Enum> _grouped = new();
    readonly Dictionary<SIMCONNECT_FACILITY_DATA_TYPE, Type> _facStructs = new();
    DateTime _stamp;
    bool _quit;

    public SimConnect(string name, IntPtr hWnd, uint userEventWin32, WaitHandle? hEventHandle, uint configIndex)
    {
        _file = Environment.GetEnvironmentVariable("SIM_STATE_FILE") ?? "";
        if (!File.Exists(_file)) throw new COMException("Microsoft Flight Simulator is not running (no SIM_STATE_FILE).");
        _hwnd = hWnd; _msg = (int)userEventWin32;
        lock (_inbox)
        {
            Read();
            _inbox.Enqueue(() => OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV()));
        }
        Post();
        _timer = new System.Threading.Timer(_ => Tick(), null, 1000, 1000);
    }

    public void AddToDataDefinition(Enum defineId, string datumName, string? unitsName, SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId)
    {
        lock (_inbox)
        {
            if (!_defs.TryGetValue(defineId, out var vars)) _defs[defineId] = vars = new List<string>();
            vars.Add(datumName);
        }
    }

    public void RegisterDataDefineStruct<T>(Enum defineId) { lock (_inbox) _structs[defineId] = typeof(T); }

    public void RequestDataOnSimObject(Enum requestId, Enum defineId, uint objectId, SIMCONNECT_PERIOD period,
        SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit)
    {
        lock (_inbox) _requests[requestId] = new Request { Def = defineId, Changed = flags == SIMCONNECT_DATA_REQUEST_FLAG.CHANGED };
    }

    public void MapClientEventToSimEvent(Enum eventId, string eventName) { lock (_inbox) _events[eventName] = eventId; }

    public void AddClientEventToNotificationGroup(Enum groupId, Enum eventId, bool maskable) { lock (_inbox) _grouped.Add(eventId); }

    /// <summary>There is only this one client, so priorities change nothing.</summary>
    public void SetNotificationGroupPriority(Enum groupId, uint priority) { }

    /// <summary>The file's facility lines already hold the fields in the registered structs' order.</summary>
    public void AddToFacilityDefinition(Enum defineId, string fieldName) { }

    public void RegisterFacilityDataDefineStruct<T>(SIMCONNECT_FACILITY_DATA_TYPE type) { lock (_inbox) _facStructs[type] = typeof(T); }

    public void RequestFacilityData(Enum defineId, Enum requestId, string icao, string region)
    {
        uint req = Convert.ToUInt32(requestId);
        lock (_inbox)
        {
            foreach (var kv in _facStructs.OrderBy(kv => kv.Key))
                foreach (var (_, value) in _lines.Where(l => l.name == $"{kv.Key} {icao}"))
                {
                    var d = new SIMCONNECT_RECV_FACILITY_DATA { UserRequestId = req, Type = (uint)kv.Key };
                    d.Data[0] = Fill(kv.Value, value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                    _inbox.Enqueue(() => OnRecvFacilityData?.Invoke(this, d));
                }
            _inbox.Enqueue(() => OnRecvFacilityDataEnd?.Invoke(this, new SIMCONNECT_RECV_FACILITY_DATA_END { RequestId = req }));
        }
        Post();
    }

    public void SetDataOnSimObject(Enum defineId, uint objectId, SIMCONNECT_DATA_SET_FLAG flags, object data)
    {
        lock (_inbox)
        {
            var vars = _defs[defineId];
            var fields = Fields(data.GetType());
            for (int i = 0; i < vars.Count && i < fields.Length; i++)
            {
                string v = Convert.ToString(fields[i].GetValue(data), CultureInfo.InvariantCulture) ?? "";
                _values[vars[i]] = v;
                Console.WriteLine($"SET {vars[i]} = {v}");
            }
        }
    }

    public void TransmitClientEvent(uint objectId, Enum eventId, uint data, Enum groupId, SIMCONNECT_EVENT_FLAG flags)
    {
        lock (_inbox)
        {
            string name = _events.First(e => e.Value.Equals(eventId)).Key;
            Console.WriteLine($"EVENT {name} {data}");
            // The aircraft takes the frequency; the sim reads it back in kHz.
            if (name == "COM_STBY_RADIO_SET_HZ")
                _values["COM STANDBY FREQUENCY:1"] = (data / 1000.0).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Raises the queued messages' events on the calling (window) thread.</summary>
    public void ReceiveMessage()
    {
        Action[] due;
        lock (_inbox) { due = _inbox.ToArray(); _inbox.Clear(); }
        foreach (var a in due) a();
    }

    public void Dispose()
    {
        _timer.Dispose();
        lock (_inbox) { _quit = true; _inbox.Clear(); }
    }

    /// <summary>Once a second: quit when the file is gone, read it again when it changed, answer every request.</summary>
    void Tick()
    {
        lock (_inbox)
        {
            if (_quit) return;
            try
            {
                if (!File.Exists(_file))
                {
                    _quit = true;
                    _inbox.Enqueue(() => OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV()));
                }
                else if (File.GetLastWriteTimeUtc(_file) != _stamp) Read();
            }
            catch (IOException) { }   // caught mid-write: the next tick reads it
            if (!_quit)
                foreach (var kv in _requests)
                {
                    var vars = _defs[kv.Value.Def];
                    var values = vars.Select(v => _values.TryGetValue(v, out var s) ? s : "").ToArray();
                    string key = string.Join("\n", values);
                    if (kv.Value.Changed && key == kv.Value.Last) continue;
                    kv.Value.Last = key;
                    var d = new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = Convert.ToUInt32(kv.Key) };
                    d.dwData[0] = Fill(_structs[kv.Value.Def], values);
                    _inbox.Enqueue(() => OnRecvSimobjectData?.Invoke(this, d));
                }
        }
        Post();
    }

    /// <summary>Reads the state file; a written value is replaced by the file's, and each sim event line is sent once.</summary>
    void Read()
    {
        _stamp = File.GetLastWriteTimeUtc(_file);
        var lines = File.ReadAllLines(_file);
        _lines.Clear(); _values.Clear();
        foreach (var raw in lines)
        {
            string l = raw.Trim();
            int eq = l.IndexOf('=');
            if (l.Length == 0 || l.StartsWith("#") || eq < 0) continue;
            string name = l.Substring(0, eq).Trim(), value = l.Substring(eq + 1).Trim();
            _lines.Add((name, value));
            _values[name] = value;
            if (_events.TryGetValue(name, out var ev) && _grouped.Contains(ev))
            {
                var e = new SIMCONNECT_RECV_EVENT { uEventID = Convert.ToUInt32(ev), dwData = (uint)Number(value) };
                _inbox.Enqueue(() => OnRecvEvent?.Invoke(this, e));
            }
        }
    }

    /// <summary>The struct with its fields set in declaration order from the values, each converted to its field's type.</summary>
    static object Fill(Type t, IList<string> values)
    {
        object o = Activator.CreateInstance(t);
        var fields = Fields(t);
        for (int i = 0; i < fields.Length; i++)
        {
            string v = i < values.Count ? values[i] : "";
            fields[i].SetValue(o, fields[i].FieldType == typeof(string) ? v
                : Convert.ChangeType(Number(v), fields[i].FieldType, CultureInfo.InvariantCulture));
        }
        return o;
    }

    static FieldInfo[] Fields(Type t) =>
        t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(f => f.MetadataToken).ToArray();

    static double Number(string v) => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>Posts the message number to the window, as the sim does; its WndProc then calls ReceiveMessage.</summary>
    void Post()
    {
        var c = Control.FromHandle(_hwnd);
        try { c?.BeginInvoke(new Action(() => WndProc.Invoke(c, new object[] { Message.Create(_hwnd, _msg, IntPtr.Zero, IntPtr.Zero) }))); }
        catch (InvalidOperationException) { }   // the window is gone
    }
}
