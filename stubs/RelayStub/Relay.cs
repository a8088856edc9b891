// Stand-in for the relay server and its one agent (../../../shared/relay-protocol.md), so that
// RelayTerm's own code can run on loopback: pairing by code with a controller limit and takeover,
// PTYs as real shell processes, folder listings, latency pongs with the machine's real load,
// endpoint request routing between paired clients and data-connection splicing. Not the real relay.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace RelayStub;

public sealed record RelayOptions
{
    public string User { get; init; } = "admin";
    public string Password { get; init; } = "admin";
    public string Code { get; init; } = "123456";
    public int ControllerLimit { get; init; } = 2;
    public string HomeDir { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public string Name { get; init; } = "RelayStub 本机";
    /// <summary>0 takes any free port.</summary>
    public int Port { get; init; } = 9090;
    public int AdminPort { get; init; } = 8080;
}

public sealed class Relay : IAsyncDisposable
{
    private sealed class Controller(Socket socket)
    {
        public readonly Socket Socket = socket;
        public readonly NetworkStream Stream = new(socket, ownsSocket: true);
        public string Id = "", Nickname = "", ClientId = "";
        public bool Directed, Paired, Waiting;

        public void Send(JsonObject frame)
        {
            var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString() + "\n");
            try { lock (Stream) Stream.Write(bytes); }
            catch (Exception) { Stream.Dispose(); }
        }
    }

    private sealed class Pty
    {
        public required int Id { get; init; }
        public required string ClientId { get; init; }
        public required string ControllerId { get; init; }
        public required string Cwd { get; init; }
        public required Process Process { get; init; }
        public bool TakenOver { get; set; }
    }

    private static readonly string[] FirstFrames = ["file_offer", "sync_start", "exec_start"];

    private readonly RelayOptions _options;
    private readonly object _gate = new();
    private readonly List<Controller> _controllers = [];
    private readonly Dictionary<int, Pty> _ptys = new();
    private readonly Dictionary<string, (Controller Source, Controller Target)> _routes = new();
    private readonly Dictionary<string, (Socket Socket, byte[] Header)> _unclaimed = new();
    private readonly CancellationTokenSource _stopping = new();
    private TcpListener? _listener;
    private AdminApi? _admin;
    private int _nextController;

    public Relay(RelayOptions options) => _options = options;

    public int Port { get; private set; }
    public int AdminPort => _admin?.Port ?? 0;
    public string MachineId { get; } = "stub-" + Environment.MachineName.ToLowerInvariant();
    public static string Os => OperatingSystem.IsWindows() ? "windows" : "linux";
    public bool AgentOnline { get; private set; } = true;
    public string ConnectTime { get; } = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    public void Start()
    {
        _listener = new TcpListener(IPAddress.Loopback, _options.Port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _admin = new AdminApi(this, _options);
        _ = AcceptLoopAsync(_listener);
    }

    /// <summary>Closes every control connection, as a network drop would.</summary>
    public void DropControllers()
    {
        lock (_gate) foreach (var c in _controllers) c.Stream.Dispose();
    }

    public void SetAgentOnline(bool online)
    {
        AgentOnline = online;
        Broadcast(online
            ? new JsonObject { ["type"] = "agent.online", ["machine_id"] = MachineId, ["home_dir"] = _options.HomeDir, ["os"] = Os }
            : new JsonObject { ["type"] = "agent.offline", ["reason"] = "stream_closed" });
    }

    internal List<string> ControllerNicknames() { lock (_gate) return _controllers.Where(c => c.Paired).Select(c => c.Nickname).ToList(); }

    // ---------------- connections ----------------

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (!_stopping.IsCancellationRequested)
        {
            Socket socket;
            try { socket = await listener.AcceptSocketAsync(_stopping.Token); }
            catch (Exception) { return; }
            _ = Task.Run(() => ServeAsync(socket));
        }
    }

    private async Task ServeAsync(Socket socket)
    {
        socket.NoDelay = true;
        var first = new byte[4];
        try
        {
            // A data connection starts with its RTDS header; a control connection with one JSON line.
            if (await socket.ReceiveAsync(first.AsMemory(0, 1)) == 0) { socket.Dispose(); return; }
            if (first[0] == (byte)'R') { await AcceptDataAsync(socket, first[0]); return; }
            var line = new List<byte> { first[0] };
            while (line[^1] != (byte)'\n' && await socket.ReceiveAsync(first.AsMemory(0, 1)) == 1) line.Add(first[0]);
            var frame = JsonNode.Parse(Encoding.UTF8.GetString(line.ToArray()))!.AsObject();
            if (Str(frame, "type") == "data_claim") { Claim(socket, Str(frame, "request_id")); return; }
            await ServeControllerAsync(new Controller(socket), frame);
        }
        catch (Exception) { socket.Dispose(); }
    }

    private async Task ServeControllerAsync(Controller c, JsonObject frame)
    {
        using var reader = new StreamReader(c.Stream, Encoding.UTF8);
        try
        {
            if (Str(frame, "type") != "pair") return;
            c.Nickname = Str(frame, "nickname");
            c.ClientId = Str(frame, "client_id");
            c.Directed = frame["directed_pty_routing"]?.GetValue<bool>() == true;
            if (Str(frame, "code") != _options.Code)
            {
                c.Send(new JsonObject { ["type"] = "pair_failed", ["error"] = "配对码无效或 Agent 不在线" });
                return;
            }
            lock (_gate)
            {
                _controllers.Add(c);
                var paired = _controllers.Where(x => x.Paired).ToList();
                c.Waiting = paired.Count >= _options.ControllerLimit;
                if (c.Waiting)
                    c.Send(new JsonObject
                    {
                        ["type"] = "controller.list", ["limit"] = _options.ControllerLimit, ["current"] = paired.Count,
                        ["controllers"] = new JsonArray(paired.Select(x => (JsonNode)new JsonObject { ["id"] = x.Id, ["nickname"] = x.Nickname }).ToArray()),
                    });
            }
            if (!c.Waiting) Admit(c);
            while (await reader.ReadLineAsync() is { } line)
                if (JsonNode.Parse(line) is JsonObject message) OnFrame(c, message);
        }
        catch (Exception) { }
        finally
        {
            c.Stream.Dispose();
            bool wasPaired;
            lock (_gate) wasPaired = _controllers.Remove(c) && c.Paired;
            if (wasPaired) Broadcast(new JsonObject { ["type"] = "controller.left", ["controller_id"] = c.Id, ["nickname"] = c.Nickname });
        }
    }

    private void Admit(Controller c)
    {
        lock (_gate)
        {
            c.Waiting = false;
            c.Id = "ctl-" + ++_nextController;
            c.Paired = true;
        }
        c.Send(new JsonObject
        {
            ["type"] = "paired", ["controller_id"] = c.Id, ["machine_id"] = MachineId, ["code"] = _options.Code,
            ["home_dir"] = _options.HomeDir, ["os"] = Os, ["agent_alive"] = AgentOnline,
        });
        Broadcast(new JsonObject { ["type"] = "controller.joined", ["controller_id"] = c.Id, ["nickname"] = c.Nickname }, except: c);
    }

    private void OnFrame(Controller c, JsonObject m)
    {
        var type = Str(m, "type");
        if (type == "takeover" && c.Waiting)
        {
            Controller? victim;
            lock (_gate)
            {
                victim = _controllers.FirstOrDefault(x => x.Paired && x.Id == Str(m, "controller_id"));
                if (victim is null) return;
                _controllers.Remove(victim);
            }
            victim.Send(new JsonObject { ["type"] = "kicked", ["reason"] = "takeover", ["by"] = c.Nickname });
            // A half-close, so the kicked frame is read before the end of the stream.
            try { victim.Socket.Shutdown(SocketShutdown.Send); } catch (Exception) { }
            Broadcast(new JsonObject { ["type"] = "controller.left", ["controller_id"] = victim.Id, ["nickname"] = victim.Nickname });
            Admit(c);
            return;
        }
        if (!c.Paired) return;
        if (m.ContainsKey("request_id") && type.Contains('_') && type is not ("latency_ping" or "e2e_ping"))
        {
            Route(c, type, m);
            return;
        }
        var ptyId = m["pty_id"]?.GetValue<int>() ?? 0;
        if (!AgentOnline && type.StartsWith("pty.") && type != "pty.list")
        {
            c.Send(new JsonObject { ["type"] = "pty.error", ["pty_id"] = ptyId, ["reason"] = "Agent 离线" });
            return;
        }
        switch (type)
        {
            case "pty.list": c.Send(PtyList()); break;
            case "pty.create": CreatePty(c, ptyId, Str(m, "cwd"), Int(m, "cols"), Int(m, "rows")); break;
            case "pty.resize": Resize(ptyId, Int(m, "cols"), Int(m, "rows")); break;
            case "pty.exec": Write(ptyId, Encoding.UTF8.GetBytes(Str(m, "command") + "\n")); break;
            case "pty.input": Write(ptyId, Convert.FromBase64String(Str(m, "data"))); break;
            case "pty.close": Kill(ptyId); break;
            case "fs": c.Send(ListFolder(Str(m, "op"), Str(m, "path"))); break;
            case "latency_ping":
                var pong = new JsonObject { ["type"] = "latency_pong", ["ts"] = m["ts"]?.DeepClone() };
                if (AgentOnline) { pong["cpu"] = Cpu(); pong["mem"] = Mem(); }
                c.Send(pong);
                break;
            case "e2e_ping" when AgentOnline:
                // The agent runs inside this process, so its own link to the relay has no delay.
                c.Send(new JsonObject
                {
                    ["type"] = "e2e_pong", ["probe_id"] = Str(m, "probe_id"), ["rtt_ver"] = 1,
                    ["agent_rtt_status"] = "ok", ["agent_rtt_ms"] = 0, ["agent_rtt_age_ms"] = 0,
                });
                break;
        }
    }

    // ---------------- PTYs ----------------

    private string Resolve(string path)
    {
        if (path is "" or "." or "~") return _options.HomeDir;
        if (path.StartsWith("~/")) path = Path.Combine(_options.HomeDir, path[2..]);
        return Path.GetFullPath(Path.Combine(_options.HomeDir, path)).TrimEnd('/') is { Length: > 0 } full ? full : "/";
    }

    private static bool SameOwner(Pty p, Controller c) => p.ClientId.Length > 0 ? p.ClientId == c.ClientId : p.ControllerId == c.Id;

    private void CreatePty(Controller c, int id, string cwdPath, int cols, int rows)
    {
        var cwd = Resolve(cwdPath);
        if (!Directory.Exists(cwd))
        {
            c.Send(new JsonObject { ["type"] = "pty.error", ["pty_id"] = id, ["reason"] = "目录不存在：" + cwd });
            return;
        }
        lock (_gate)
        {
            if (_ptys.TryGetValue(id, out var same) && (same.Cwd != cwd || SameOwner(same, c)))
            {
                c.Send(new JsonObject { ["type"] = "pty.error", ["pty_id"] = id, ["reason"] = "PTY 编号已被占用" });
                return;
            }
            // Creating a PTY in a folder where other clients' PTYs run ends those with -1.
            foreach (var other in _ptys.Values.Where(p => p.Cwd == cwd && !SameOwner(p, c)))
            {
                other.TakenOver = true;
                try { other.Process.Kill(entireProcessTree: true); } catch (Exception) { }
            }
        }
        var shell = OperatingSystem.IsWindows() ? new ProcessStartInfo("cmd.exe")
            : File.Exists("/usr/bin/script") ? new ProcessStartInfo("/usr/bin/script", ["-qfec", $"stty rows {rows} cols {cols}; exec /bin/bash -i", "/dev/null"])
            : new ProcessStartInfo("/bin/sh", ["-i"]);
        shell.WorkingDirectory = cwd;
        shell.RedirectStandardInput = shell.RedirectStandardOutput = true;
        shell.RedirectStandardError = false;
        shell.Environment["TERM"] = "xterm-256color";
        var pty = new Pty { Id = id, ClientId = c.ClientId, ControllerId = c.Id, Cwd = cwd, Process = Process.Start(shell)! };
        lock (_gate) _ptys[id] = pty;
        _ = PumpAsync(pty);
        Broadcast(PtyList());
    }

    private async Task PumpAsync(Pty pty)
    {
        var buffer = new byte[16 * 1024];
        int n;
        try
        {
            while ((n = await pty.Process.StandardOutput.BaseStream.ReadAsync(buffer)) > 0)
            {
                var output = new JsonObject { ["type"] = "pty.output", ["pty_id"] = pty.Id, ["data"] = Convert.ToBase64String(buffer, 0, n) };
                foreach (var c in Paired()) if (SameOwner(pty, c) || !c.Directed) c.Send(output);
            }
        }
        catch (Exception) { }
        await pty.Process.WaitForExitAsync();
        lock (_gate) if (_ptys.TryGetValue(pty.Id, out var current) && current == pty) _ptys.Remove(pty.Id);
        var exited = new JsonObject { ["type"] = "pty.exited", ["pty_id"] = pty.Id, ["exit_code"] = pty.TakenOver ? -1 : pty.Process.ExitCode };
        foreach (var c in Paired()) if (SameOwner(pty, c)) c.Send(exited);
        Broadcast(PtyList());
        pty.Process.Dispose();
    }

    private void Write(int id, byte[] data)
    {
        Pty? pty;
        lock (_gate) _ptys.TryGetValue(id, out pty);
        try { pty?.Process.StandardInput.BaseStream.Write(data); pty?.Process.StandardInput.BaseStream.Flush(); }
        catch (Exception) { }
    }

    /// <summary>Under script, the shell's terminal is the one its child holds as stdin; setting
    /// its size also signals the resize to the program in front. A plain shell has no size.</summary>
    private void Resize(int id, int cols, int rows)
    {
        Pty? pty;
        lock (_gate) _ptys.TryGetValue(id, out pty);
        if (pty?.Process.StartInfo.FileName != "/usr/bin/script") return;
        try
        {
            var pid = pty.Process.Id;
            var child = File.ReadAllText($"/proc/{pid}/task/{pid}/children").Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
            var tty = new FileInfo($"/proc/{child}/fd/0").LinkTarget!;
            Process.Start("stty", ["-F", tty, "rows", rows.ToString(), "cols", cols.ToString()]).WaitForExit();
        }
        catch (Exception) { }
    }

    private void Kill(int id)
    {
        Pty? pty;
        lock (_gate) _ptys.TryGetValue(id, out pty);
        try { pty?.Process.Kill(entireProcessTree: true); } catch (Exception) { }
    }

    private JsonObject PtyList()
    {
        lock (_gate)
            return new JsonObject
            {
                ["type"] = "pty.list",
                ["ptys"] = new JsonArray(_ptys.Values.Select(p => (JsonNode)new JsonObject
                {
                    ["pty_id"] = p.Id, ["client_id"] = p.ClientId, ["controller_id"] = p.ControllerId,
                    ["cwd"] = p.Cwd, ["state"] = "running",
                }).ToArray()),
            };
    }

    private JsonObject ListFolder(string op, string path)
    {
        var result = new JsonObject { ["type"] = "fs.result", ["op"] = op, ["path"] = path };
        try
        {
            if (!AgentOnline) throw new IOException("Agent 离线");
            if (op != "list") throw new NotSupportedException("不支持的操作：" + op);
            var folder = Resolve(path);
            result["entries"] = new JsonArray(new DirectoryInfo(folder).EnumerateFileSystemInfos()
                .OrderBy(e => e.Name, StringComparer.Ordinal)
                .Select(e => (JsonNode)new JsonObject
                {
                    ["name"] = e.Name, ["path"] = Path.Combine(folder, e.Name), ["is_dir"] = e is DirectoryInfo,
                }).ToArray());
            result["success"] = true;
        }
        catch (Exception ex)
        {
            result["success"] = false;
            result["error"] = ex.Message;
        }
        return result;
    }

    internal static double Cpu()
    {
        try
        {
            var load = double.Parse(File.ReadAllText("/proc/loadavg").Split(' ')[0], CultureInfo.InvariantCulture);
            return Math.Round(Math.Min(100, load * 100 / Environment.ProcessorCount), 1);
        }
        catch (Exception) { return 0; }
    }

    internal static double Mem()
    {
        try
        {
            var info = File.ReadAllLines("/proc/meminfo").Select(l => l.Split(':'))
                .ToDictionary(p => p[0], p => double.Parse(p[1].Trim().Split(' ')[0], CultureInfo.InvariantCulture));
            return Math.Round(100 * (1 - info["MemAvailable"] / info["MemTotal"]), 1);
        }
        catch (Exception) { return 0; }
    }

    // ---------------- endpoint requests and data connections ----------------

    private void Route(Controller from, string type, JsonObject m)
    {
        var requestId = Str(m, "request_id");
        Controller? to;
        if (FirstFrames.Contains(type))
        {
            var targetId = Str(m, "target_id");
            lock (_gate)
            {
                to = _controllers.FirstOrDefault(x => x.Paired && x.ClientId == targetId && x != from);
                if (to is not null) _routes[requestId] = (from, to);
            }
            if (to is null)
            {
                from.Send(new JsonObject { ["type"] = type.Split('_')[0] + "_error", ["request_id"] = requestId, ["code"] = "target_offline" });
                return;
            }
            m["source_id"] = from.ClientId;
        }
        else
        {
            lock (_gate)
            {
                if (!_routes.TryGetValue(requestId, out var route)) return;
                to = route.Source == from ? route.Target : route.Source;
            }
        }
        to.Send(m);
    }

    /// <summary>Holds a sender's data connection until its peer endpoint claims it.</summary>
    private async Task AcceptDataAsync(Socket socket, byte first)
    {
        var header = new byte[48];
        header[0] = first;
        for (var read = 1; read < header.Length;)
        {
            var n = await socket.ReceiveAsync(header.AsMemory(read));
            if (n == 0) { socket.Dispose(); return; }
            read += n;
        }
        var requestId = new Guid(header.AsSpan(8, 16), bigEndian: true).ToString("D");
        Controller? peer;
        lock (_gate)
        {
            // The header's direction says which endpoint is sending: 1 source → target, 2 back.
            peer = _routes.TryGetValue(requestId, out var route) ? header[6] == 1 ? route.Target : route.Source : null;
            if (peer is not null) _unclaimed[requestId] = (socket, header);
        }
        if (peer is null) { Reset(socket); return; }
        peer.Send(new JsonObject { ["type"] = "data_stream", ["request_id"] = requestId });
    }

    private void Claim(Socket claimant, string requestId)
    {
        (Socket Socket, byte[] Header) sender;
        lock (_gate)
        {
            if (!_unclaimed.Remove(requestId, out sender)) { Reset(claimant); return; }
        }
        _ = SpliceAsync(sender.Socket, claimant, sender.Header);
    }

    private static async Task SpliceAsync(Socket sender, Socket claimant, byte[] header)
    {
        try
        {
            await claimant.SendAsync(header);
            await Task.WhenAll(PipeAsync(sender, claimant), PipeAsync(claimant, sender));
        }
        catch (Exception) { Reset(sender); Reset(claimant); }
        sender.Dispose();
        claimant.Dispose();
    }

    /// <summary>Copies one way, passing on the end of the stream as a half-close and a reset as a reset.</summary>
    private static async Task PipeAsync(Socket from, Socket to)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            int n;
            while ((n = await from.ReceiveAsync(buffer)) > 0) await to.SendAsync(buffer.AsMemory(0, n));
            to.Shutdown(SocketShutdown.Send);
        }
        catch (Exception)
        {
            Reset(to);
            Reset(from);
        }
    }

    private static void Reset(Socket socket)
    {
        try
        {
            socket.LingerState = new LingerOption(true, 0);
            socket.Close();
        }
        catch (Exception) { }
    }

    // ---------------- helpers ----------------

    private static string Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static int Int(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;

    private List<Controller> Paired() { lock (_gate) return _controllers.Where(c => c.Paired).ToList(); }

    private void Broadcast(JsonObject frame, Controller? except = null)
    {
        foreach (var c in Paired()) if (c != except) c.Send(frame);
    }

    public async ValueTask DisposeAsync()
    {
        _stopping.Cancel();
        _listener?.Stop();
        _admin?.Dispose();
        DropControllers();
        List<Pty> ptys;
        lock (_gate) ptys = _ptys.Values.ToList();
        foreach (var pty in ptys)
            try { pty.Process.Kill(entireProcessTree: true); } catch (Exception) { }
        await Task.CompletedTask;
    }
}
