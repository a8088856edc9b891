using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;

namespace RelayTerm.Remote;

/// <summary>How a command run on a peer ended: the peer's exec_exit fields, or Error (the peer's
/// exec_error frame or a local one).</summary>
public sealed record RemoteExecResult(
    JsonObject? Error, int? ExitCode = null, string? Signal = null, bool TimedOut = false, bool Cancelled = false)
{
    /// <summary>As SyncResult's: 124 timeout, 130 cancelled, 126 refusals, 125 other errors, else
    /// the command's own exit code.</summary>
    public int ToCliExitCode()
    {
        if (Error is not null)
            return JsonField.String(Error, "code") switch
            {
                "timeout" => 124,
                "cancelled" => 130,
                "permission_denied" or "path_outside_root" or "unsupported" or "busy" => 126,
                _ => 125,
            };
        if (TimedOut) return 124;
        if (Cancelled) return 130;
        return ExitCode ?? 125;
    }
}

/// <summary>
/// Commands between endpoints. As initiator it sends exec_start and streams the peer's output to
/// its caller; as target it runs argv as a process (no shell) while EndpointPolicy.AllowExec, in a
/// cwd inside the allowed roots, for a trusted source only.
/// </summary>
public sealed class RemoteExecService
{
    private const int ChunkSize = 64 * 1024;
    private static readonly HashSet<string> HandledTypes = new(StringComparer.Ordinal)
    {
        "exec_start", "exec_output", "exec_exit", "exec_error", "exec_cancel",
    };

    private sealed class LocalRun
    {
        public required Action<string, byte[]>? OnOutput { get; init; }
        public required TaskCompletionSource<RemoteExecResult> Completion { get; init; }
    }

    private sealed class TargetRun
    {
        public required Process Process { get; init; }
        public bool TimedOut { get; set; }
        public bool Cancelled { get; set; }
    }

    private readonly IRemoteTransport _transport;
    private readonly EndpointConsent _consent;
    private readonly PendingTargetRequests _authorization = new();
    private readonly object _gate = new();
    private readonly Dictionary<Guid, LocalRun> _local = new();
    private readonly Dictionary<Guid, TargetRun> _running = new();

    public RemoteExecService(IRemoteTransport transport, EndpointConsent? consent = null)
    { _transport = transport; _consent = consent ?? new EndpointConsent(); }

    public event Action<string>? Log;

    /// <summary>Returns true when this service owns the message type.</summary>
    public bool Handle(JsonObject message)
    {
        var type = JsonField.String(message, "type");
        if (type is null || !HandledTypes.Contains(type)) return false;
        var id = RelayUuid.Parse(message, "request_id");
        if (id is null)
        {
            if (type == "exec_start")
                _transport.SendControl(new JsonObject { ["type"] = "exec_error",
                    ["request_id"] = JsonField.String(message, "request_id") ?? "", ["code"] = "invalid_request" });
            return true;
        }
        switch (type)
        {
            case "exec_start":
                // A replayed start finds its id already begun or ended and is dropped.
                if (_authorization.Begin(id.Value) is { } request)
                    _ = Task.Run(() => StartAsync(message, id.Value, request));
                break;
            case "exec_cancel":
                if (!_authorization.Cancel(id.Value, "cancelled")) Kill(id.Value, cancelled: true);
                break;
            case "exec_output":
                LocalRun? run;
                lock (_gate) _local.TryGetValue(id.Value, out run);
                byte[] data;
                try { data = Convert.FromBase64String(JsonField.String(message, "data") ?? ""); }
                catch (FormatException) { break; }
                run?.OnOutput?.Invoke(JsonField.String(message, "stream") ?? "stdout", data);
                break;
            case "exec_exit":
                Finish(id.Value, new RemoteExecResult(null, (int?)JsonField.Integer(message, "exit_code"),
                    JsonField.String(message, "signal"), JsonField.Bool(message, "timed_out"), JsonField.Bool(message, "cancelled")));
                break;
            case "exec_error":
                Finish(id.Value, new RemoteExecResult(message));
                break;
        }
        return true;
    }

    // ---------------- initiator ----------------

    public async Task<RemoteExecResult> RunRemoteAsync(
        string targetId, IReadOnlyList<string> argv, string? cwd, IReadOnlyDictionary<string, string>? env,
        int timeoutMs, Action<string, byte[]>? onOutput, CancellationToken ct = default)
    {
        var id = RelayUuid.New();
        if (timeoutMs is < 1 or > 3_600_000) return new RemoteExecResult(ErrorObject(id, "invalid_request", "timeout_ms must be 1..3600000"));
        if (!_transport.IsConnected) return new RemoteExecResult(ErrorObject(id, "connection_lost", "relay connection is not available"));
        var run = new LocalRun
        {
            OnOutput = onOutput,
            Completion = new TaskCompletionSource<RemoteExecResult>(TaskCreationOptions.RunContinuationsAsynchronously),
        };
        lock (_gate) _local[id] = run;
        var start = new JsonObject
        {
            ["type"] = "exec_start", ["request_id"] = id.ToRelayString(), ["target_id"] = targetId,
            ["argv"] = new JsonArray(argv.Select(a => (JsonNode?)a).ToArray()), ["timeout_ms"] = timeoutMs,
        };
        if (cwd is not null) start["cwd"] = cwd;
        if (env is not null) start["env"] = new JsonObject(env.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value)));
        // The peer ends the command on its own timeout; this backstop covers a peer that never answers.
        using var backstop = new CancellationTokenSource(timeoutMs + 10_000);
        using var timedOut = backstop.Token.Register(() => Abandon(id, new RemoteExecResult(null, TimedOut: true)));
        using var cancelled = ct.Register(() => Abandon(id, new RemoteExecResult(null, Cancelled: true)));
        _transport.SendControl(start);
        return await run.Completion.Task.ConfigureAwait(false);
    }

    private void Abandon(Guid id, RemoteExecResult result)
    {
        if (Finish(id, result))
            _transport.SendControl(new JsonObject { ["type"] = "exec_cancel", ["request_id"] = id.ToRelayString() });
    }

    private bool Finish(Guid id, RemoteExecResult result)
    {
        LocalRun? run;
        lock (_gate)
            if (!_local.Remove(id, out run)) return false;
        run.Completion.TrySetResult(result);
        return true;
    }

    // ---------------- target ----------------

    private async Task StartAsync(JsonObject message, Guid id, PendingTargetRequests.Request request)
    {
        try
        {
            var argv = JsonField.StringArray(message, "argv");
            if (argv is null || argv.Count == 0) throw new FileFailure("invalid_request", "argv must be a non-empty string array");
            var rawTimeout = JsonField.Integer(message, "timeout_ms");
            if (message.ContainsKey("timeout_ms") && rawTimeout is null)
                throw new FileFailure("invalid_request", "timeout_ms must be an integer");
            var timeout = rawTimeout ?? 300_000;
            if (timeout is < 1 or > 3_600_000) throw new FileFailure("invalid_request", "invalid timeout_ms");
            // Armed before the consent prompt, so an unanswered prompt still ends the request.
            request.Arm(timeout);
            var env = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, node) in JsonField.Object(message, "env") ?? [])
            {
                if (node is JsonValue v && v.TryGetValue<string>(out var value)) env[key] = value;
                else throw new FileFailure("invalid_request", $"env['{key}'] must be a string");
            }
            if (!EndpointPolicy.AllowExec) throw new FileFailure("unsupported", "exec is disabled by policy");
            var cwd = ResolveCwd(JsonField.String(message, "cwd"));
            var decision = await _consent.EnsureTrustedAsync(JsonField.String(message, "source_id") ?? "",
                "执行命令：" + string.Join(' ', argv) + "\n目录：" + cwd, request.Token).ConfigureAwait(false);
            request.Check();
            if (!decision.Trusted)
                throw new FileFailure("permission_denied", decision.Error.Length > 0 ? decision.Error : "source is not trusted");
            TargetRun? run = null;
            request.Commit(() =>
            {
                // The policy is read again once consent has been given.
                if (!EndpointPolicy.AllowExec) throw new FileFailure("unsupported", "exec is disabled by policy");
                var info = new ProcessStartInfo(argv[0])
                {
                    WorkingDirectory = cwd, UseShellExecute = false,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                };
                foreach (var arg in argv.Skip(1)) info.ArgumentList.Add(arg);
                foreach (var (key, value) in env) info.Environment[key] = value;
                run = new TargetRun { Process = Process.Start(info)! };
                lock (_gate) _running[id] = run;
            });
            await RunAsync(id, run!, (int)timeout).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { SendError(id, request.ErrorCode); }
        catch (Exception ex)
        {
            var failure = LocalFile.Translate(ex);
            Log?.Invoke($"exec {id.ToRelayString()}: {failure.Message}");
            SendError(id, failure.Code, failure.Detail);
        }
        finally { request.Dispose(); }
    }

    /// <summary>The requested cwd, or the first allowed root; it must lie inside an allowed root.</summary>
    private static string ResolveCwd(string? raw)
    {
        string cwd;
        try { cwd = SafePath.Normalize(raw ?? EndpointPolicy.AllowedRoots.FirstOrDefault() ?? throw new FileFailure("path_outside_root", "no allowed root")); }
        catch (RemoteProtocolException ex) { throw new FileFailure("invalid_request", ex.Message); }
        if (SafePath.ContainingRoot(cwd) is null) throw new FileFailure("path_outside_root");
        LocalFile.RejectReparsePointsAlongPath(cwd);
        if (!Directory.Exists(cwd)) throw new FileFailure("not_a_directory", "cwd does not exist");
        return cwd;
    }

    private async Task RunAsync(Guid id, TargetRun run, int timeoutMs)
    {
        using var process = run.Process;
        process.StandardInput.Close();
        using (new Timer(_ => Kill(id, cancelled: false), null, timeoutMs, Timeout.Infinite))
        {
            await Task.WhenAll(
                PumpAsync(id, "stdout", process.StandardOutput.BaseStream),
                PumpAsync(id, "stderr", process.StandardError.BaseStream)).ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);
        }
        lock (_gate) _running.Remove(id);
        _transport.SendControl(new JsonObject
        {
            ["type"] = "exec_exit", ["request_id"] = id.ToRelayString(), ["exit_code"] = process.ExitCode,
            ["signal"] = null, ["timed_out"] = run.TimedOut, ["cancelled"] = run.Cancelled,
        });
    }

    private async Task PumpAsync(Guid id, string stream, Stream source)
    {
        var buffer = new byte[ChunkSize];
        int n;
        while ((n = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            _transport.SendControl(new JsonObject
            {
                ["type"] = "exec_output", ["request_id"] = id.ToRelayString(), ["stream"] = stream,
                ["data"] = Convert.ToBase64String(buffer, 0, n),
            });
    }

    private void Kill(Guid id, bool cancelled)
    {
        TargetRun? run;
        lock (_gate)
        {
            if (!_running.TryGetValue(id, out run)) return;
            if (cancelled) run.Cancelled = true;
            else run.TimedOut = true;
        }
        try { run.Process.Kill(entireProcessTree: true); }
        catch (Exception ex) { Log?.Invoke($"exec kill {id.ToRelayString()}: {ex.Message}"); }
    }

    public void ConnectionLost()
    {
        _authorization.ConnectionLost();
        List<Guid> running, local;
        lock (_gate) { running = _running.Keys.ToList(); local = _local.Keys.ToList(); }
        foreach (var id in running) Kill(id, cancelled: true);
        foreach (var id in local) Finish(id, new RemoteExecResult(ErrorObject(id, "connection_lost", "relay connection closed")));
    }

    private void SendError(Guid id, string code, string message = "") => _transport.SendControl(ErrorObject(id, code, message));

    private static JsonObject ErrorObject(Guid id, string code, string message)
    {
        var obj = new JsonObject { ["type"] = "exec_error", ["request_id"] = id.ToRelayString(), ["code"] = code };
        if (message.Length > 0) obj["message"] = message;
        return obj;
    }
}
