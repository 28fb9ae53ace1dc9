/*
 * Runs a long-lived relay between browser extensions and widget clients over WebSocket servers.
 * Main either stays alive as a browser-launched child until its stdin closes, or runs standalone
 * behind a named mutex. Both paths call Tick every 5 seconds, which starts the extension server on
 * 21221, the widget server on 21222 and, when the config allows, a LAN listener on the configured
 * port. HelperConfig re-reads a JSON file only when its modification time changes. Relay keeps
 * per-browser connections and a media cache under one lock, forwards whitelisted widget commands
 * to extensions, broadcasts media changes to widgets and throttles bad PIN attempts.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BmcHelper;

internal static class Program
{
    /// <summary>
    /// Servers are keyed by port. In each process mode, Tick reads and writes this map from only
    /// one thread: the main thread when standalone, the ServerLoop thread when browser-launched.
    /// </summary>
    private static readonly Dictionary<int, WsServer> Servers = new();
    private static Mutex? _ownedMutex;
    /// <summary>
    /// It stays 0 until a LAN listener starts. It lets Tick find and stop that listener when the
    /// port changes or remote access is turned off.
    /// </summary>
    private static int _remotePort; // port of the running multi-PC listener
    /// <summary>
    /// These are the only client values kept as browser keys. Matching ignores case.
    /// </summary>
    private static readonly HashSet<string> KnownBrowsers =
        new(StringComparer.OrdinalIgnoreCase) { "chrome", "firefox", "brave", "opera", "edge", "chromium" };

    [STAThread]
    private static void Main(string[] args)
    {
        Log.Init();

        // Browser-spawned mode: just relay (helper is long-lived, browser may launch multiple times)
        if (args.Length > 0)
        {
            // Any command-line argument selects this mode. args[0] is only logged.
            Log.Write($"Started by browser ({args[0]})");
            // A thread + blocking stdin read catches browser crash/kill
            var t = new Thread(ServerLoop) { IsBackground = true };
            t.Start();
            try
            {
                using var stdin = Console.OpenStandardInput();
                var buf = new byte[4096];
                // Read returns 0 at end of stream. An exception also leaves the loop through the
                // empty catch, so either case ends the process.
                while (stdin.Read(buf, 0, buf.Length) > 0) { /* wait for EOF or crash */ }
            }
            catch { }
            Log.Write("Browser disconnected — exiting");
            return;
        }

        // Only the first process to create this named mutex continues. The using scope never ends,
        // so the mutex is held for the process lifetime.
        using var mtx = new Mutex(true, "BrowserMediaControlsHelper", out bool owner);
        if (!owner) return; // another instance of the helper already runs

        Log.Write("Helper started (standalone)");
        Relay.Init();

        // A failing Tick is logged and retried 5 seconds later. The loop never exits.
        while (true)
        {
            try { Tick(); }
            catch (Exception e) { Log.Write("Tick error: " + e.Message); }
            Thread.Sleep(5000);
        }
    }

    private static void ServerLoop()
    {
        // If an existing helper already holds 21221, retry every 5 s: takes over if it's gone
        bool owner = false;
        // The prune timer starts here, before ownership is known, so it also runs while another
        // helper holds the mutex.
        Relay.Init();
        while (true)
        {
            if (!owner)
            {
                try
                {
                    // Ownership is retried on every pass. A non-owning handle is disposed at once.
                    // An owned one is stored in a static field so it stays open while this thread
                    // runs.
                    var m = new Mutex(true, "BrowserMediaControlsHelper", out owner);
                    if (!owner) m.Dispose(); else _ownedMutex = m;
                }
                catch { }
            }
            if (owner)
            {
                try { Tick(); }
                catch (Exception e) { Log.Write("Tick error: " + e.Message); }
            }
            Thread.Sleep(5000);
        }
    }

    private static void Tick()
    {
        // Each server is added only once. When TryStart returns null, the port is tried again on
        // the next tick.
        if (!Servers.ContainsKey(21221))
        {
            // The extension server turns the query's client value into the browser key before
            // handing the connection to Relay.
            var s = WsServer.TryStart(21221, (conn, query) => Relay.OnBrowserConnect(BrowserFromQuery(query), conn, query));
            if (s != null)
            {
                Servers[21221] = s;
                Log.Write("Extension server listening on 21221");
            }
        }
        if (!Servers.ContainsKey(21222))
        {
            var s = WsServer.TryStart(21222, (conn, _) => Relay.OnWidgetConnect(conn));
            if (s != null)
            {
                Servers[21222] = s;
                Log.Write("Widget relay listening on 21222");
            }
        }

        // Reload returns early when the file is unchanged, so calling it every tick stays cheap.
        HelperConfig.Reload();
        int rp = HelperConfig.RemotePort;
        if (HelperConfig.RemoteAccess)
        {
            // A port change shows up as rp missing from Servers. For example, moving from 21226 to
            // 21300 stops and removes 21226, then starts 21300. If that start fails, _remotePort
            // keeps 21226 and the start is retried next tick.
            if (!Servers.ContainsKey(rp))
            {
                if (Servers.Remove(_remotePort, out var old)) old.Stop(); // remotePort changed
                var s = WsServer.TryStart(rp,
                    (conn, query) => Relay.OnRemoteExtensionConnect(conn, query, BrowserFromQuery(query)),
                    System.Net.IPAddress.Any);
                if (s != null)
                {
                    Servers[rp] = s;
                    _remotePort = rp;
                    Log.Write($"Multi-PC extension listener on {rp} (LAN)");
                }
            }
        }
        else if (Servers.TryGetValue(_remotePort, out var existing))
        {
            // Remote access is also off when the PIN is empty, so clearing the PIN stops the
            // listener too. _remotePort keeps its value.
            existing.Stop();
            Servers.Remove(_remotePort);
            Log.Write("Multi-PC listener stopped (disabled in config)");
        }
    }

    /// <summary>
    /// The client value is lowercased before lookup, so "Firefox" gives "firefox". A missing or
    /// unknown value such as "safari" gives "chromium".
    /// </summary>
    internal static string BrowserFromQuery(Dictionary<string, string> q)
    {
        q.TryGetValue("client", out var client);
        client = (client ?? "").ToLowerInvariant();
        return KnownBrowsers.Contains(client) ? client : "chromium";
    }
}

internal static partial class HelperConfig
{
    public static bool RemoteAccess { get; private set; }
    public static string Pin { get; private set; } = "";
    public static int RemotePort { get; private set; } = 21226;
    public static string Name { get; private set; } = Environment.MachineName;
    /// <summary>
    /// This holds the UTC write time of the last file read. MinValue forces the first existing file
    /// to be parsed.
    /// </summary>
    private static DateTime _lastWrite = DateTime.MinValue;
    private static readonly object WriteLock = new();

    internal static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrowserMediaControls", "config.json");

    public static void Reload()
    {
        try
        {
            string path = ConfigPath;
            if (!File.Exists(path))
            {
                // A missing file turns remote access off and clears the PIN. RemotePort and Name
                // keep their last values.
                if (RemoteAccess) { RemoteAccess = false; Pin = ""; }
                return;
            }
            var mtime = File.GetLastWriteTimeUtc(path);
            // The timestamp is recorded before parsing, so a file that fails to parse is not read
            // again until it is modified.
            if (mtime == _lastWrite) return;
            _lastWrite = mtime;
            var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            if (root == null) return;
            // Only a JSON boolean true enables remote access. A string "true" or a missing key
            // leaves it false.
            RemoteAccess = root["remoteAccess"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
            Pin = (string?)root["pin"] ?? "";
            // The port must be an integer from 1 to 65535. A value such as 70000 or a non-number
            // falls back to 21226.
            RemotePort = root["remotePort"] is JsonValue p && p.TryGetValue<int>(out var port) && port > 0 && port < 65536 ? port : 21226;
            var serverName = (string?)root["name"];
            Name = serverName is { Length: > 0 } ? serverName : Environment.MachineName;
            // An empty PIN overrides remoteAccess true, so a LAN listener never starts without a
            // PIN.
            if (string.IsNullOrEmpty(Pin)) RemoteAccess = false;
            Log.Write($"Config loaded (remoteAccess={RemoteAccess}, port={RemotePort})");
        }
        catch (Exception e)
        {
            Log.Write("Config load error: " + e.Message);
        }
    }
}

internal static class Relay
{
    /// <summary>
    /// Widget commands are dropped unless their action name is in this set.
    /// </summary>
    private static readonly HashSet<string> AllowedActions = new()
    {
        "TOGGLE", "MUTE", "SEEK", "VOLUME_ADJUST", "SET_VOLUME", "NEXT", "PREVIOUS",
        "GET_STATUS", "FOCUS_TAB", "CLOSE_TAB", "SWITCH_MEDIA",
        "SCROLL_PLAYLIST", "SELECT_PLAYLIST_ITEM"
    };

    /// <summary>
    /// This lock guards BrowserConns, Widgets, Cache and PinFails. Monitor locks are reentrant, so
    /// Broadcast can take it while a caller already holds it.
    /// </summary>
    private static readonly object Lock = new();

    // Browser key → (expected extension token, connection)
    private static readonly Dictionary<string, (string Token, WsConn Conn)> BrowserConns = new();
    /// <summary>
    /// This set holds the widget connections that receive every broadcast.
    /// </summary>
    private static readonly HashSet<WsConn> Widgets = new();

    // Browser key → (mediaId → data)
    private static readonly Dictionary<string, Dictionary<long, JsonObject>> Cache = new();

    /// <summary>PIN fail throttle: IP → (failCount, lockUntilTicks)</summary>
    private static readonly Dictionary<string, (int Fails, long LockUntil)> PinFails = new();

    /// <summary>
    /// The timer is kept in a static field so it stays referenced.
    /// </summary>
    private static Timer? _pruneTimer;

    public static void Init()
    {
        // The first prune runs 15 seconds after Init, then every 15 seconds.
        _pruneTimer = new Timer(_ => PruneDeadTabs(), null, 15000, 15000);
    }

    // ========== Browser tabs (extension server) ==========

    public static void OnBrowserConnect(string browser, WsConn conn, Dictionary<string, string> q)
    {
        // The query token becomes the value that every later message on this connection must echo.
        q.TryGetValue("token", out var token);
        if (string.IsNullOrEmpty(token))
        {
            conn.Close(1008, "Token required");
            return;
        }

        lock (Lock)
        {
            // Each browser key has one connection. A new connection closes and replaces the
            // previous one.
            if (BrowserConns.TryGetValue(browser, out var prev) && prev.Conn != conn)
                prev.Conn.Close(1000, "");
            BrowserConns[browser] = (token, conn);
        }
        Log.Write($"{browser} extension connected");

        // Status is requested at connect time only when some widget is listening.
        if (HasWidgets())
            conn.SendText("{\"action\":\"GET_STATUS\"}");

        conn.OnText = text => OnBrowserMessage(browser, conn, text);
        conn.OnClosed = () =>
        {
            lock (Lock)
            {
                // Only the current connection's close clears the state. A replaced connection
                // closing later leaves the newer entry and its cache intact.
                if (BrowserConns.TryGetValue(browser, out var c) && c.Conn == conn)
                {
                    BrowserConns.Remove(browser);
                    Cache.Remove(browser);
                    Broadcast($"{{\"type\":\"BROWSER_DISCONNECTED\",\"browser\":\"{browser}\"}}");
                }
            }
            Log.Write($"{browser} extension disconnected");
        };
    }

    private static void OnBrowserMessage(string browser, WsConn conn, string text)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(text); } catch { return; }
        if (node is not JsonObject msg) return;

        lock (Lock)
        {
            // Messages from a replaced connection, or with a wrong or missing token, are ignored.
            if (!BrowserConns.TryGetValue(browser, out var bc) || bc.Conn != conn) return;
            if ((string?)msg["token"] != bc.Token) return;
        }

        if ((string?)msg["type"] == "GET_HOST_INFO")
        {
            // A connection counts as remote when its key came from the LAN listener or its peer
            // address is not loopback.
            bool remote = browser.StartsWith("pc2-", StringComparison.Ordinal) ||
                          (conn.RemoteAddress is { } ra && !System.Net.IPAddress.IsLoopback(ra));
            if (remote) return; // remote (multi-PC) connection — host info is only given to local extensions
            // Values are escaped only for backslashes and double quotes.
            conn.SendText($"{{\"action\":\"HOST_INFO\",\"ip\":\"{JsonEscapeStr(PrimaryIPv4())}\",\"pin\":\"{JsonEscapeStr(HelperConfig.Pin)}\",\"remoteEnabled\":{(HelperConfig.RemoteAccess ? "true" : "false")},\"name\":\"{JsonEscapeStr(HelperConfig.Name)}\"}}");
            return;
        }

        if ((string?)msg["type"] != "MEDIA_UPDATE" ||
            msg["data"] is not JsonObject data) return;

        // The token is removed so it is neither cached nor sent to widgets.
        data.Remove("token");

        // Updates without an integer id are dropped.
        if (data["id"] is not JsonValue idNode || !idNode.TryGetValue<long>(out long id))
            return;

        lock (Lock)
        {
            if (!Cache.TryGetValue(browser, out var dict))
                Cache[browser] = dict = new Dictionary<long, JsonObject>();

            // A closed update removes the entry and broadcasts the incoming object unchanged.
            if (data["closed"] is JsonValue cv && cv.TryGetValue<bool>(out bool closed) && closed)
            {
                dict.Remove(id);
                Broadcast(MediaUpdateJson(browser, data));
                return;
            }

            dict.TryGetValue(id, out var prev);

            // A missing or non-boolean isPrimary counts as primary.
            if (data["isPrimary"] is not JsonValue ipNode || !ipNode.TryGetValue<bool>(out bool isPrimary))
                isPrimary = true;

            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // A non-primary update for a known id only refreshes its liveness time and is not
            // broadcast. A non-primary update for an unknown id is stored like a primary one.
            if (!isPrimary && prev != null)
            {
                prev["_lastReceived"] = now;
                return;
            }

            // The first arrival time is carried over. For example, updates at 1000 and 4000 leave
            // _firstReceived 1000 and _lastReceived 4000.
            data["_firstReceived"] = prev?["_firstReceived"]?.GetValue<long>() ?? now;
            data["_lastReceived"] = now;
            dict[id] = data;

            Broadcast(MediaUpdateJson(browser, data));
        }
    }

    // ========== Remote machine (multi-PC LAN server) ==========

    public static void OnRemoteExtensionConnect(WsConn conn, Dictionary<string, string> q, string browser)
    {
        // Throttling is keyed by the peer's address string. All connections with an unknown
        // address share "?".
        string ip = conn.RemoteAddress?.ToString() ?? "?";

        long tickNow = Environment.TickCount64;
        lock (Lock)
        {
            // Locked addresses are rejected before their PIN is checked.
            if (PinFails.TryGetValue(ip, out var f) && f.LockUntil > tickNow)
            {
                conn.Close(1008, "Too many attempts");
                return;
            }
        }

        q.TryGetValue("pin", out var pin);
        // A request is also rejected and counted when remote access is off.
        if (!HelperConfig.RemoteAccess || string.IsNullOrEmpty(pin) || pin != HelperConfig.Pin)
        {
            lock (Lock)
            {
                PinFails.TryGetValue(ip, out var f);
                int fails = f.Fails + 1;
                // Failures 1 to 4 set no lock. The fifth sets a lock of 60000 ms. The count never
                // drops below 5 until a success, so every later failure relocks.
                PinFails[ip] = (fails, fails >= 5 ? tickNow + 60000 : 0);
            }
            Log.Write($"Multi-PC: rejected connection from {ip} (bad PIN)");
            conn.Close(1008, "Invalid PIN");
            return;
        }

        // A correct PIN clears the failure record for that address.
        lock (Lock) { PinFails.Remove(ip); }
        Log.Write($"Multi-PC: remote {browser} extension connected from {ip}");

        // The "pc2-" prefix keeps remote keys apart from local ones. Two machines using the same
        // browser share "pc2-firefox", so the later one replaces the earlier.
        OnBrowserConnect("pc2-" + browser, conn, q);
    }

    // ========== iCUE widget (widget server) ==========

    public static void OnWidgetConnect(WsConn conn)
    {
        lock (Lock) Widgets.Add(conn);
        Log.Write("iCUE widget connected");

        // A new widget first gets the cached snapshot, then every extension is asked for fresh
        // status.
        conn.SendText(SnapshotJson());
        RequestStatus();

        conn.OnText = text =>
        {
            JsonNode? node;
            try { node = JsonNode.Parse(text); } catch { return; }
            if (node is not JsonObject msg) return;

            switch ((string?)msg["type"])
            {
                case "REFRESH":
                    RequestStatus();
                    break;
                case "COMMAND":
                    // A missing browser becomes "", which matches no key, so the command is
                    // dropped.
                    ForwardCommand((string?)msg["browser"] ?? "", msg["cmd"] as JsonObject);
                    break;
                case "SET_REMOTE_PIN":
                    HelperConfig.UpdatePin((string?)msg["pin"] ?? "");
                    break;
            }
        };
        conn.OnClosed = () =>
        {
            lock (Lock) Widgets.Remove(conn);
            Log.Write("iCUE widget disconnected");
        };
    }

    private static void ForwardCommand(string browser, JsonObject? cmd)
    {
        if (cmd == null) return;

        string action = (string?)cmd["action"] ?? "";
        if (!AllowedActions.Contains(action)) return;

        WsConn? target;
        lock (Lock)
        {
            // The target is looked up under the lock but sent to outside it.
            if (!BrowserConns.TryGetValue(browser, out var bc)) return;
            target = bc.Conn;
        }

        // Only the action and these known fields are copied into the forwarded message.
        var forwarded = new JsonObject { ["action"] = action };
        if (cmd["payload"] is { } payload)
            forwarded["payload"] = payload.DeepClone();
        // A numeric targetTabId is forwarded as a double. Any other form is omitted.
        if (cmd["targetTabId"] is JsonValue tv && tv.TryGetValue<double>(out double tabId))
            forwarded["targetTabId"] = tabId;
        // targetMediaId is sent as a string whatever its JSON type. A number 42 becomes "42".
        if (cmd["targetMediaId"] is { } mv)
            forwarded["targetMediaId"] = mv.ToString();
        if (cmd["targetSite"] is JsonValue sv && sv.TryGetValue<string>(out var site))
            forwarded["targetSite"] = site;

        target.SendText(forwarded.ToJsonString());
    }

    private static bool HasWidgets()
    {
        lock (Lock) return Widgets.Count > 0;
    }

    private static void RequestStatus()
    {
        WsConn[] conns;
        // Sends go to a copied array, so no send happens while the lock is held here.
        lock (Lock) conns = BrowserConns.Values.Select(v => v.Conn).ToArray();
        foreach (var c in conns)
            c.SendText("{\"action\":\"GET_STATUS\"}");
    }

    /// <summary>
    /// This wraps cached data in the same envelope that SnapshotJson uses for each session, plus a
    /// type field.
    /// </summary>
    private static string MediaUpdateJson(string browser, JsonObject data)
        => $"{{\"type\":\"MEDIA_UPDATE\",\"browser\":\"{browser}\",\"data\":{data.ToJsonString()}}}";

    private static string JsonEscapeStr(string s)
        => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

    private static string PrimaryIPv4()
    {
        try
        {
            using var s = new System.Net.Sockets.Socket(
                System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Dgram,
                System.Net.Sockets.ProtocolType.Udp);
            // Nothing is sent: the routing table picks the local address. BMCHELPER_PROBE_ADDRESS overrides the target (tests).
            s.Connect(Environment.GetEnvironmentVariable("BMCHELPER_PROBE_ADDRESS") ?? "8.8.8.8", 53);
            // Returns "" when no address is found or connecting fails, so HOST_INFO then carries
            // an empty ip.
            return (s.LocalEndPoint as System.Net.IPEndPoint)?.Address.ToString() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// All browsers' cached entries go into one flat sessions array. An empty cache gives an empty
    /// array.
    /// </summary>
    private static string SnapshotJson()
    {
        var sb = new StringBuilder("{\"type\":\"SNAPSHOT\",\"sessions\":[");
        lock (Lock)
        {
            bool first = true;
            foreach (var (browser, tabs) in Cache)
            {
                foreach (var data in tabs.Values)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append($"{{\"browser\":\"{browser}\",\"data\":{data.ToJsonString()}}}");
                }
            }
        }
        return sb.Append("]}").ToString();
    }

    private static void PruneDeadTabs()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (Lock)
        {
            foreach (var (browser, tabs) in Cache)
            {
                // Iterating over a copy lets entries be removed during the loop.
                foreach (var (id, data) in tabs.ToList())
                {
                    long last = data["_lastReceived"]?.GetValue<long>() ?? 0;
                    if (last == 0) continue;
                    // An entry silent for over 15000 ms is removed. For example, last 10000 and
                    // now 25001 removes it and broadcasts a closed update.
                    if (now - last > 15000)
                    {
                        tabs.Remove(id);
                        Broadcast($"{{\"type\":\"MEDIA_UPDATE\",\"browser\":\"{browser}\",\"data\":{{\"id\":{id},\"closed\":true}}}}");
                    }
                }
            }
        }
    }

    private static void Broadcast(string raw)
    {
        WsConn[] conns;
        lock (Lock)
        {
            // Nothing is sent when there are no widgets. The copied array lets sends run after
            // this lock is released, though callers already holding Lock keep it through the
            // sends.
            if (Widgets.Count == 0) return;
            conns = Widgets.ToArray();
        }
        foreach (var c in conns)
            c.SendText(raw);
    }
}
