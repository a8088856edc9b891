/*
 * Serves a local named pipe where each connection carries one request line and gets back one
 * terminal JSON message, which exec output or copy and sync progress messages may precede. Start
 * runs an accept loop that keeps creating pipe instances through ServerFactory and hands each
 * connected one to ServeAsync on its own task. ServeAsync reads one NDJSON request, dispatches on
 * its "op" field to the exec, copy, sync_dir or status handler, and writes the handler's result
 * last. Every terminal message carries exit_code_cli. The cancellation token from _stopping is
 * shared by the loop and all served connections, so DisposeAsync stops both.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace RelayTerm.Remote;

/// <summary>
/// Local control channel between the running RelayTerm GUI and a `RelayTerm remote ...`
/// shim process. Request/response, one tagged NDJSON message each way; exec, copy and sync_dir stream
/// their output/progress as further messages on the same connection until a terminal message.
/// Connections are asynchronous and served concurrently.
/// </summary>
public sealed class LocalEndpointIpc : IAsyncDisposable
{
    /// <summary>
    /// 512 KiB cap handed to the NdjsonFramer in ReadRequestAsync for the single request line.
    /// </summary>
    public const int MaxRequestBytes = 512 * 1024;

    public string PipeName { get; }
    /// <summary>
    /// Raised from the accept loop and from served connections, which run on thread-pool tasks, so
    /// handlers can run on any thread.
    /// </summary>
    public event Action<string>? Log;

    // The services are resolved per request: the connection can come up after this channel (or not at all,
    // in which case requests are refused with not_connected instead of hanging).
    private readonly Func<RemoteExecService?> _exec;
    private readonly Func<RemoteFileService?> _files;
    private readonly Func<RemoteSyncService?> _sync;

    public LocalEndpointIpc(
        Func<RemoteExecService?> exec, Func<RemoteFileService?> files, Func<RemoteSyncService?> sync, string? pipeName = null)
    {
        _exec = exec; _files = files; _sync = sync;
        // With no explicit name, IpcPipeName.Default() supplies it.
        PipeName = pipeName ?? IpcPipeName.Default();
    }

    /// <summary>A fixed service instance, for callers (and tests) that don't reconnect over the endpoint.</summary>
    public LocalEndpointIpc(
        RemoteExecService exec, RemoteFileService files, RemoteSyncService sync, string? pipeName = null)
        : this(() => exec, () => files, () => sync, pipeName) { }

    /// <summary>
    /// Its token is passed to the accept loop, to each ServeAsync and from there to the service
    /// calls, so cancelling it also cancels in-flight requests.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    private Task? _acceptLoop;

    public void Start()
    {
        // A second call is ignored once the loop task exists.
        if (_acceptLoop is not null) return;
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_stopping.Token));
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream server;
            // A failure here ends the loop for good after logging, so no further connections are
            // accepted.
            try { server = CreateServer(); }
            catch (Exception ex) { Log?.Invoke($"ipc: cannot create pipe '{PipeName}': {ex.Message}"); break; }

            // Cancellation disposes the waiting instance and ends the loop. Any other accept error
            // disposes it and starts over with a fresh instance.
            try { await server.WaitForConnectionAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { await server.DisposeAsync().ConfigureAwait(false); return; }
            catch (Exception ex) { Log?.Invoke($"ipc accept: {ex.Message}"); await server.DisposeAsync().ConfigureAwait(false); continue; }

            // The connection is served independently; the accept loop immediately creates the next instance.
            _ = Task.Run(() => ServeAsync(server, ct), ct);
        }
    }

    /// <summary>
    /// Called once per accepted connection and must return a new, unconnected instance each time,
    /// because ServeAsync disposes every instance after one request.
    /// </summary>
    public Func<string, NamedPipeServerStream> ServerFactory { get; set; } = CreateDefaultServer;

    private NamedPipeServerStream CreateServer() => ServerFactory(PipeName);

    public static NamedPipeServerStream CreateDefaultServer(string pipeName)
    {
        // MaxAllowedServerInstances lets the loop open the next instance while earlier connections
        // are still being served.
        return new NamedPipeServerStream(
            pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    private async Task ServeAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        // Streaming callbacks and the final response share one stream, so this per-connection gate
        // keeps each framed message from interleaving with another.
        var writeGate = new SemaphoreSlim(1, 1);
        Task Send(JsonObject message) => WriteMessageAsync(server, writeGate, message, ct);
        try
        {
            var request = await ReadRequestAsync(server, ct).ConfigureAwait(false);
            // Null means the stream ended before any line decoded as a JSON object.
            if (request is null) { await Send(Error("invalid_request", "no request line")).ConfigureAwait(false); return; }

            var op = JsonField.String(request, "op");
            // A missing op reads as null and falls to the default arm, giving an "unknown op ''"
            // error.
            var response = op switch
            {
                "exec" => await HandleExecAsync(request, Send, ct).ConfigureAwait(false),
                "copy" => await HandleCopyAsync(request, Send, ct).ConfigureAwait(false),
                "sync_dir" => await HandleSyncAsync(request, Send, ct).ConfigureAwait(false),
                "status" => Status(),
                _ => Error("invalid_request", $"unknown op '{op}'"),
            };
            // The handlers await their service calls, so this terminal message follows every
            // streamed message they wrote.
            await Send(response).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log?.Invoke($"ipc serve: {ex.Message}");
            // The pipe may already be broken, so a failed error report is ignored.
            try { await Send(Error("internal_error", ex.Message)).ConfigureAwait(false); } catch { }
        }
        finally
        {
            // Each server instance serves exactly one request, then is torn down.
            try { server.Disconnect(); } catch { }
            await server.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads 4 KiB chunks into the framer until a line decodes. A line that fails to decode is
    /// skipped and reading continues with the next one. EOF before any decodable line returns null.
    /// </summary>
    private static async Task<JsonObject?> ReadRequestAsync(Stream stream, CancellationToken ct)
    {
        var buffer = new byte[4096];
        var framer = new NdjsonFramer(MaxRequestBytes);
        JsonObject? request = null;
        while (request is null)
        {
            var n = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (n <= 0)
            {
                // A final line without its terminating newline still decodes here.
                framer.Flush(line => request = DecodeRequest(line));
                return request;
            }
            // ??= keeps the first decodable line when one chunk holds several, and later lines are
            // ignored.
            framer.Feed(buffer.AsSpan(0, n), line => request ??= DecodeRequest(line));
        }

        return request;
    }

    /// <summary>
    /// The framer yields strings, so the line is re-encoded to UTF-8 for ControlJson.TryDecode.
    /// </summary>
    internal static JsonObject? DecodeRequest(string line) =>
        ControlJson.TryDecode(Encoding.UTF8.GetBytes(line), out var msg) ? msg : null;

    // ---- exec --------------------------------------------------------------------------------

    private async Task<JsonObject> HandleExecAsync(JsonObject request, Func<JsonObject, Task> write, CancellationToken ct)
    {
        var targetId = JsonField.String(request, "target_id");
        var argv = JsonField.StringArray(request, "argv");
        // argv must have at least one element.
        if (string.IsNullOrEmpty(targetId) || argv is null || argv.Count == 0)
            return Error("invalid_request", "target_id and argv are required");

        Dictionary<string, string>? env = null;
        // env is optional, but if present every value must be a JSON string. One bad entry rejects
        // the whole request. Ordinal keys keep names that differ only by case distinct.
        if (JsonField.Object(request, "env") is { } envObj)
        {
            env = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, node) in envObj)
            {
                if (node is JsonValue v && v.TryGetValue<string>(out var value)) env[key] = value;
                else return Error("invalid_request", $"env['{key}'] must be a string");
            }
        }

        // The service is looked up only after validation, so a malformed request gets
        // invalid_request even while not connected.
        var exec = _exec();
        if (exec is null) return NotConnected();

        // timeout_ms defaults to 300000 (5 minutes). Each output chunk is sent base64-encoded, and
        // GetResult blocks the service's callback until that message is written.
        var result = await exec.RunRemoteAsync(
            targetId, argv, JsonField.String(request, "cwd"), env,
            (int)(JsonField.Integer(request, "timeout_ms") ?? 300_000),
            onOutput: (stream, data) => write(new JsonObject { ["type"] = "exec_output", ["stream"] = stream, ["data"] = Convert.ToBase64String(data) }).GetAwaiter().GetResult(),
            ct).ConfigureAwait(false);

        if (result.Error is { } setupError)
        {
            // The open-time failure keeps its own envelope; exit_code_cli is its precomputed exit code,
            // mirroring exec_exit/exit_code_cli.
            var errJson = (JsonObject)setupError.DeepClone();
            errJson["exit_code_cli"] = result.ToCliExitCode();
            return errJson;
        }

        return new JsonObject
        {
            ["type"] = "exec_exit",
            ["exit_code"] = result.ExitCode,
            ["signal"] = result.Signal,
            ["timed_out"] = result.TimedOut,
            ["cancelled"] = result.Cancelled,
            // The CLI's own exit code, precomputed here so the shim can stay a thin pipe.
            ["exit_code_cli"] = result.ToCliExitCode(),
        };
    }

    // ---- copy --------------------------------------------------------------------------------

    private async Task<JsonObject> HandleCopyAsync(JsonObject request, Func<JsonObject, Task> write, CancellationToken ct)
    {
        var targetId = JsonField.String(request, "target_id");
        var direction = JsonField.String(request, "direction");
        var remotePath = JsonField.String(request, "remote_path");
        var localPath = JsonField.String(request, "local_path");
        // direction is passed through unchecked; CopyAsync decides what values it accepts.
        if (string.IsNullOrEmpty(targetId) || direction is null || remotePath is null || localPath is null)
            return Error("invalid_request", "target_id, direction, remote_path and local_path are required");

        var files = _files();
        if (files is null) return NotConnected();

        // Progress is throttled to one message per 100 ms; the final one always goes out.
        long lastReport = 0;
        var result = await files.CopyAsync(
            targetId, direction, remotePath, localPath,
            JsonField.Bool(request, "overwrite", false),
            (int)(JsonField.Integer(request, "timeout_ms") ?? 300_000),
            progress: (bytes, total) =>
            {
                // Example: with lastReport at 1000, a report at tick 1050 for 5 of 10 MB is
                // dropped, and one at 1100 is sent. percent is 100 when total is 0, otherwise
                // bytes*100/total, so 250 of 1000 gives 25.
                var now = Environment.TickCount64;
                if (bytes != total && now - lastReport < 100) return;
                lastReport = now;
                write(new JsonObject
                {
                    ["type"] = "file_progress",
                    ["bytes"] = bytes, ["total"] = total,
                    ["percent"] = total == 0 ? 100 : (int)(bytes * 100 / total),
                }).GetAwaiter().GetResult();
            },
            ct).ConfigureAwait(false);
        // The remote service's terminal message, plus the CLI's own exit code, so the shim can stay a thin pipe.
        var copyJson = (JsonObject)result.DeepClone();
        // A file_complete message maps to 0, cancelled to 130, stream_timeout to 124, and the
        // listed policy or target refusals to 126. Any other code, including a missing one, maps
        // to 125.
        copyJson["exit_code_cli"] = JsonField.String(result, "type") == "file_complete"
            ? 0
            : JsonField.String(result, "code") switch
            {
                "cancelled" => 130,
                "stream_timeout" => 124,
                "too_large" or "already_exists" or "permission_denied" or "path_outside_root" or "busy" => 126,
                _ => 125,
            };
        return copyJson;
    }

    private async Task<JsonObject> HandleSyncAsync(JsonObject request, Func<JsonObject, Task> write, CancellationToken ct)
    {
        var targetId = JsonField.String(request, "target_id");
        var direction = JsonField.String(request, "direction");
        var path = JsonField.String(request, "path");
        var localPath = JsonField.String(request, "local_path");
        if (string.IsNullOrEmpty(targetId) || direction is null || path is null || localPath is null)
            return Error("invalid_request", "target_id, direction, path and local_path are required");

        var sync = _sync();
        if (sync is null) return NotConnected();

        // exclude is null when absent. Unlike copy, every sync progress callback is forwarded with
        // no throttling.
        var result = await sync.SyncAsync(
            targetId, direction, path, localPath,
            JsonField.StringArray(request, "exclude"),
            JsonField.Bool(request, "delete", false),
            JsonField.Bool(request, "checksum", false),
            JsonField.Bool(request, "dry_run", false),
            (int)(JsonField.Integer(request, "timeout_ms") ?? 300_000),
            progress: p => write(new JsonObject
            {
                ["type"] = "sync_progress",
                ["phase"] = p.Phase, ["files_total"] = p.FilesTotal, ["files_done"] = p.FilesDone,
                ["bytes_total"] = p.BytesTotal, ["bytes_done"] = p.BytesDone, ["current"] = p.Current,
            }).GetAwaiter().GetResult(),
            ct).ConfigureAwait(false);

        // The terminal message is cloned before the counters and exit code are added, so the
        // service's own object is left unchanged.
        var doneJson = (JsonObject)result.Terminal.DeepClone();
        doneJson["files_sent"] = result.FilesSent;
        doneJson["files_skipped"] = result.FilesSkipped;
        doneJson["files_failed"] = result.FilesFailed;
        doneJson["files_deleted"] = result.FilesDeleted;
        doneJson["bytes_sent"] = result.BytesSent;
        doneJson["duration_ms"] = result.DurationMs;
        doneJson["exit_code_cli"] = result.ToCliExitCode();
        return doneJson;
    }

    // ---- status ------------------------------------------------------------------------------

    private static JsonObject NotConnected() => new()
    {
        ["type"] = "error", ["code"] = "not_connected",
        ["message"] = "the RelayTerm client is running but not paired with a relay server yet",
        ["exit_code_cli"] = 125,
    };

    /// <summary>
    /// connected reflects only whether the exec service resolves. The capabilities, permissions and
    /// roots come from EndpointPolicy at call time.
    /// </summary>
    private JsonObject Status() => new()
    {
        ["type"] = "status",
        ["protocol"] = "2.3.0",
        ["version"] = BuildIdentity.ProductVersion,
        ["build"] = BuildIdentity.Version,
        ["build_sha256"] = BuildIdentity.Sha256,
        ["capabilities"] = new JsonArray(EndpointPolicy.AdvertisedCapabilities.Select(c => JsonValue.Create(c)!).ToArray()),
        ["allow_exec"] = EndpointPolicy.AllowExec,
        ["allow_delete"] = EndpointPolicy.AllowSyncDelete,
        ["connected"] = _exec() is not null,
        ["allowed_roots"] = new JsonArray(EndpointPolicy.AllowedRoots.Select(r => JsonValue.Create(r)!).ToArray()),
        ["exit_code_cli"] = 0,
    };

    /// <summary>
    /// Every error built here, like not_connected, tells the CLI to exit with 125.
    /// </summary>
    private static JsonObject Error(string code, string message) => new()
    {
        ["type"] = "error", ["code"] = code, ["message"] = message, ["exit_code_cli"] = 125,
    };

    // ---- IO ----------------------------------------------------------------------------------

    private static async Task WriteMessageAsync(Stream stream, SemaphoreSlim gate, JsonObject message, CancellationToken ct)
    {
        // A message that cannot be encoded is dropped silently.
        byte[] framed;
        try { framed = ControlJson.Encode(message); } catch { return; }
        // Waiting on the gate honours the token, so cancellation can throw here. Write and flush
        // failures are swallowed so a vanished client does not abort the handler.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await stream.WriteAsync(framed, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        catch { }
        finally { gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling stops the accept loop and signals every served connection. The loop gets up
        // to two seconds to finish before the token source is disposed.
        try { _stopping.Cancel(); } catch { }
        if (_acceptLoop is not null)
        {
            try { await _acceptLoop.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { }
            _acceptLoop = null;
        }
        _stopping.Dispose();
    }
}
