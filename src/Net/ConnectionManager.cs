/*
 * Runs a pairing session as a background loop. Each attempt opens a TCP control link, queues a
 * pair frame, then reads NDJSON lines while a write loop drains the link's queue and a ping loop
 * sends probes. Incoming frames go first to the file, sync and exec services, and only unclaimed
 * ones become events. When a link ends, the services are told and, if pairing had once succeeded
 * and recovery is on, another link is tried after a growing delay. DisposeAsync cancels the
 * session and waits for its task, and ConnectAndPairAsync calls it first.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using RelayTerm.Remote;
using RelayTerm.Services;

namespace RelayTerm.Net;

/// <summary>
/// The control connection to the relay (../shared/relay-protocol.md): pairing, terminals, folders,
/// controllers, latency and recovery. Events are raised off the UI thread, in the order their
/// frames arrived; none is raised after DisposeAsync. It is also the transport of this client's
/// endpoint services: their frames go to their Handle, their data streams over data connections.
/// </summary>
public sealed class ConnectionManager : IAsyncDisposable, IRemoteTransport
{
    public enum State { Disconnected, Connecting, Paired }

    /// <summary>
    /// Largest control line the framer accepts: 512 × 1024 = 524,288 bytes.
    /// </summary>
    private const int MaxFrameBytes = 512 * 1024;
    /// <summary>
    /// Seconds before recovery attempt n, taken at index min(n, 6) − 1: attempt 1 waits 1 s,
    /// attempt 4 waits 8 s, and attempt 6 and all later ones wait 30 s.
    /// </summary>
    private static readonly int[] RecoveryDelays = [1, 2, 4, 8, 15, 30];
    /// <summary>
    /// Null RelayMessage properties are left out, so a frame carries only the fields set for its
    /// type.
    /// </summary>
    private static readonly JsonSerializerOptions WireOptions = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>One control connection; each new one has a higher generation.</summary>
    private sealed class Link(TcpClient tcp, long generation)
    {
        public readonly TcpClient Tcp = tcp;
        public readonly NetworkStream Stream = tcp.GetStream();
        public readonly long Generation = generation;
        public readonly CancellationTokenSource Closed = new();
        /// <summary>
        /// Frames waiting for the write loop, each with the Stopwatch timestamp it was queued at.
        /// Locking this queue also guards QueuedBytes and CloseReason.
        /// </summary>
        public readonly Queue<(byte[] Frame, long QueuedAt)> Queue = new();
        /// <summary>
        /// Counts queued frames: Enqueue releases it once per frame and the write loop waits once
        /// per frame, keeping the count in step with the queue.
        /// </summary>
        public readonly SemaphoreSlim Queued = new(0);
        public long QueuedBytes;
        /// <summary>
        /// Set by OnFrame: Paired on paired, Kicked on kicked, Refused on pair_failed. Kicked and
        /// Refused end the session without recovery.
        /// </summary>
        public bool Paired, Kicked, Refused;
        /// <summary>
        /// Holds the first reason given to Close; later calls keep it.
        /// </summary>
        public string? CloseReason;
    }

    public bool AutomaticRecovery { get; init; }
    public bool DirectedPtyRouting { get; init; }
    /// <summary>This client's endpoint id, sent as client_id when pairing.</summary>
    public string ClientId { get; init; } = ClientIdentity.Id;

    public State CurrentState { get; private set; }
    public bool IsAgentAlive { get; private set; }
    public bool IsRecovering { get; private set; }
    public string AgentHomeDir { get; private set; } = "";
    public string AgentOs { get; private set; } = "";
    public string AgentMachineId { get; private set; } = "";
    public string ControllerId { get; private set; } = "";

    /// <summary>
    /// Read atomically because OpenLinkAsync increments _generation with Interlocked on the session
    /// task.
    /// </summary>
    public long Generation => Interlocked.Read(ref _generation);
    /// <summary>The generation of the connection whose event is being raised.</summary>
    public long EventGeneration { get; private set; }
    /// <summary>The size of the frame behind the event being raised.</summary>
    public int EventBytes { get; private set; }

    /// <summary>Frames and bytes waiting to be written, and the age of the oldest in ms.</summary>
    public (int Frames, long Bytes, double AgeMs) SendQueue
    {
        get
        {
            // With no current link the queue is reported as empty.
            if (_link is not { } link) return (0, 0, 0);
            // The head is the oldest frame, so its timestamp gives the age.
            lock (link.Queue)
                return (link.Queue.Count, link.QueuedBytes,
                    link.Queue.Count > 0 ? Stopwatch.GetElapsedTime(link.Queue.Peek().QueuedAt).TotalMilliseconds : 0);
        }
    }

    /// <summary>The trust prompt that all of this client's endpoint services share.</summary>
    public EndpointConsent Consent { get; } = new();
    public TransferMonitor Transfers { get; } = new();

    /// <summary>The endpoint services, null while not paired.</summary>
    public RemoteFileService? Files => IsConnected ? _files : null;
    public RemoteSyncService? Sync => IsConnected ? _sync : null;
    public RemoteExecService? Exec => IsConnected ? _exec : null;

    public bool IsConnected => CurrentState == State.Paired;

    public event Action<int, int>? RecoveryScheduled;
    public event Action<PairedInfo>? Paired;
    public event Action<string>? PairFailed;
    public event Action<string>? Disconnected;
    public event Action<string>? LogError;
    public event Action<int, string>? PtyOutput;
    public event Action<List<PtyInfo>>? PtyListReceived;
    public event Action<int, int>? PtyExited;
    public event Action<int, string>? PtyError;
    public event Action<int, double, double>? LatencyMeasured;
    public event Action<RTTMeasurements>? RTTUpdated;
    public event Action<string>? AgentOffline;
    public event Action<string>? AgentOnline;
    public event Action<string, string>? Kicked;
    public event Action<List<RelayControllerInfo>, int, int>? ControllerListReceived;
    public event Action<string, string>? ControllerJoined;
    public event Action<string>? ControllerLeft;
    public event Action<FsResult>? FsResultReceived;

    private readonly object _gate = new();
    private readonly RTTMonitor _rtt = new();
    private CancellationTokenSource? _session;
    private Task? _sessionTask;
    private Link? _link;
    private long _generation;
    private string _host = "";
    private int _port;
    private readonly RemoteFileService _files;
    private readonly RemoteSyncService _sync;
    private readonly RemoteExecService _exec;

    /// <summary>
    /// The services are built once and reused across every link. The sync service works through the
    /// file service, and Transfers watches both.
    /// </summary>
    public ConnectionManager()
    {
        _files = new RemoteFileService(this, Consent);
        _sync = new RemoteSyncService(this, _files, Consent);
        _exec = new RemoteExecService(this, Consent);
        Transfers.Attach(_files, _sync);
    }

    /// <summary>Ends any earlier connection, then connects and pairs in the background; the
    /// outcome arrives as Paired, PairFailed or ControllerListReceived.</summary>
    public async Task ConnectAndPairAsync(string host, int port, string code, string nickname)
    {
        // Waiting for the earlier session to finish first means two session loops never run at
        // once.
        await DisposeAsync().ConfigureAwait(false);
        var session = new CancellationTokenSource();
        lock (_gate)
        {
            _session = session;
            (_host, _port) = (host, port);
            CurrentState = State.Connecting;
            // Started under the same lock DisposeAsync uses to read _session and _sessionTask, so
            // it sees both or neither.
            _sessionTask = Task.Run(() => RunSessionAsync(host, port, code, nickname, session.Token));
        }
    }

    /// <summary>
    /// These senders queue on the current link and return an already completed task. With no link
    /// the frame is dropped.
    /// </summary>
    public Task TakeoverAsync(string controllerId) => Send(new RelayMessage { Type = "takeover", ControllerId = controllerId });
    public Task ListPtyAsync() => Send(new RelayMessage { Type = "pty.list" });
    public Task CreatePtyAsync(int id, int cols, int rows, string cwd) =>
        Send(new RelayMessage { Type = "pty.create", PtyId = id, Cols = cols, Rows = rows, Cwd = cwd });
    public Task ExecCommandAsync(int id, string command) => Send(new RelayMessage { Type = "pty.exec", PtyId = id, Command = command });
    /// <summary>
    /// Input goes out as base64 of its UTF-8 bytes in the data field.
    /// </summary>
    public Task SendInputAsync(int id, string text) =>
        Send(new RelayMessage { Type = "pty.input", PtyId = id, Data = Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) });
    public Task SendResizeAsync(int id, int cols, int rows) => Send(new RelayMessage { Type = "pty.resize", PtyId = id, Cols = cols, Rows = rows });
    public Task ClosePtyAsync(int id) => Send(new RelayMessage { Type = "pty.close", PtyId = id });

    /// <summary>False when nothing could be sent: not paired, or the agent is offline.</summary>
    public bool SendFsOp(string op, string path) =>
        CurrentState == State.Paired && IsAgentAlive && _link is { } link && Enqueue(link, Encode(new RelayMessage { Type = "fs", Op = op, Path = path }));

    /// <summary>Closes the control connection as a drop, so that recovery starts.</summary>
    public void ReportClientFailure(string reason)
    {
        // Closing the link ends the read loop in RunLinkAsync. The session loop then handles it
        // like any other drop and may schedule recovery.
        if (_link is { } link) Close(link, reason);
    }

    /// <summary>
    /// Takes the session under the lock, cancels it and waits for its task before resetting state.
    /// A second call finds nulls and only resets state.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        CancellationTokenSource? session;
        Task? task;
        lock (_gate)
        {
            session = _session;
            task = _sessionTask;
            _session = null;
            _sessionTask = null;
        }
        session?.Cancel();
        // Cancellation closes the link through the registration in RunLinkAsync, so this wait ends
        // once the session loop exits.
        if (task is not null) await task.ConfigureAwait(false);
        session?.Dispose();
        CurrentState = State.Disconnected;
        IsRecovering = false;
        IsAgentAlive = false;
        ControllerId = "";
    }

    // ---------------- session and recovery ----------------

    private async Task RunSessionAsync(string host, int port, string code, string nickname, CancellationToken ct)
    {
        // Before any successful pairing a failed attempt is final and reported as PairFailed.
        // After one, it is a drop that recovery retries.
        var everPaired = false;
        // Counts failures since the last paired link and picks the backoff delay.
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            Link? link = null;
            string reason;
            try
            {
                link = await OpenLinkAsync(host, port, ct).ConfigureAwait(false);
                // The pair frame is queued before RunLinkAsync starts the write loop, so it is the
                // first frame sent on the link.
                Enqueue(link, Encode(new RelayMessage
                {
                    Type = "pair", Code = code, Nickname = nickname, ClientId = ClientId,
                    Capabilities = EndpointPolicy.AdvertisedCapabilities, DirectedPtyRouting = DirectedPtyRouting,
                    Protocol = "2.3.0", Version = BuildIdentity.ProductVersion,
                }));
                await RunLinkAsync(link, ct).ConfigureAwait(false);
                // CloseReason is the first reason recorded, such as kicked, pair_failed or
                // disposed.
                reason = link.CloseReason ?? "connection_lost";
            }
            catch (Exception ex) { reason = ex.Message; }
            // Every end of a link, including a failed connect, marks the client disconnected and
            // tells each endpoint service its connection is gone.
            CurrentState = State.Disconnected;
            _files.ConnectionLost();
            _sync.ConnectionLost();
            _exec.ConnectionLost();
            // A cancelled session leaves before raising any event, so nothing fires after
            // DisposeAsync.
            if (ct.IsCancellationRequested) break;
            // The events that may follow have no frame behind them, so EventBytes is zero and
            // EventGeneration is the latest link's.
            EventGeneration = Generation;
            EventBytes = 0;
            // OnFrame already raised Kicked or PairFailed for these links, so the loop ends
            // without another event.
            if (link is { Kicked: true } or { Refused: true }) break;
            // A link that reached paired resets attempt, so the next delay is 1 s again.
            if (link?.Paired == true)
            {
                everPaired = true;
                attempt = 0;
                IsRecovering = AutomaticRecovery;
                Disconnected?.Invoke(reason);
            }
            else if (!everPaired)
            {
                // A null link means the TCP connect failed; otherwise the link opened but never
                // paired. Either way the session ends.
                PairFailed?.Invoke((link is null ? "无法连接到中继服务器：" : "配对未完成：") + reason);
                break;
            }
            if (!AutomaticRecovery) break;
            attempt++;
            // For attempt 2 this is RecoveryDelays[1] = 2 s; for attempt 9 it is RecoveryDelays[5]
            // = 30 s.
            var delay = RecoveryDelays[Math.Min(attempt, RecoveryDelays.Length) - 1];
            RecoveryScheduled?.Invoke(attempt, delay);
            // Cancellation during the wait ends the loop without another attempt.
            try { await Task.Delay(TimeSpan.FromSeconds(delay), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
        // Cleared on every exit, so a finished session never reports recovering.
        IsRecovering = false;
    }

    private async Task<Link> OpenLinkAsync(string host, int port, CancellationToken ct)
    {
        // NoDelay sends small control frames at once rather than holding them for coalescing.
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The connect gets its own 10 s limit on top of the session token.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await tcp.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
        // Only a successful connect takes the next generation, and the first link is 1.
        var link = new Link(tcp, Interlocked.Increment(ref _generation));
        // Latency samples from an earlier link are discarded.
        _rtt.Reset();
        // The link becomes current before the pair frame is queued, so senders and SendQueue
        // already use it.
        lock (_gate) _link = link;
        return link;
    }

    private async Task RunLinkAsync(Link link, CancellationToken ct)
    {
        // Cancelling the session closes the link with reason disposed, which cancels the pending
        // read.
        using var stop = ct.Register(() => Close(link, "disposed"));
        var writer = WriteLoopAsync(link);
        var pinger = PingLoopAsync(link);
        // Splits the byte stream into lines and calls OnFrame for each line, in arrival order, on
        // this one task.
        var framer = new NdjsonFramer(MaxFrameBytes);
        var buffer = new byte[64 * 1024];
        try
        {
            int n;
            // A read of zero bytes means the relay closed the connection.
            while ((n = await link.Stream.ReadAsync(buffer, link.Closed.Token).ConfigureAwait(false)) > 0)
                framer.Feed(buffer.AsSpan(0, n), line => OnFrame(link, line, ct));
        }
        catch (Exception) { }
        // Stops the write and ping loops, and records connection_lost only if no reason was set
        // before.
        Close(link, "connection_lost");
        await Task.WhenAll(writer, pinger).ConfigureAwait(false);
        // Cleared only if this link is still the current one.
        lock (_gate) if (_link == link) _link = null;
    }

    private static void Close(Link link, string reason)
    {
        // The null-coalescing assignment keeps the first reason given.
        lock (link.Queue) link.CloseReason ??= reason;
        link.Closed.Cancel();
        // Disposing the client makes pending socket operations on this link end.
        link.Tcp.Dispose();
    }

    // ---------------- sending ----------------

    public void SendControl(JsonObject message)
    {
        // Used by the endpoint services. Without a link the frame is dropped.
        if (_link is { } link) Enqueue(link, ControlJson.Encode(message));
    }

    /// <summary>
    /// Each outbound data stream gets its own TCP connection to the relay host and port of the
    /// current session. The caller sends the header through the returned stream.
    /// </summary>
    public async Task<IRemoteDataStream> OpenDataStreamAsync(RtdsHeader header, CancellationToken ct)
    {
        var tcp = new TcpClient { NoDelay = true };
        try { await tcp.ConnectAsync(_host, _port, ct).ConfigureAwait(false); }
        catch
        {
            tcp.Dispose();
            throw;
        }
        return new DataStream(header, tcp);
    }

    /// <summary>Claims a data connection that the relay holds for this endpoint and hands it to
    /// the file service.</summary>
    private async Task ClaimDataStreamAsync(string requestId, CancellationToken ct)
    {
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            await tcp.ConnectAsync(_host, _port, ct).ConfigureAwait(false);
            var stream = tcp.GetStream();
            // The claim names the request_id from the relay's data_stream frame, and the relay
            // answers with a fixed-size RTDS header.
            await stream.WriteAsync(ControlJson.Encode(new JsonObject { ["type"] = "data_claim", ["request_id"] = requestId }), ct).ConfigureAwait(false);
            var header = new byte[RtdsHeader.ByteCount];
            // Throws if the connection ends before the whole header arrives.
            await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
            // On success the DataStream owns tcp. Any failure up to and through the handoff
            // disposes the socket, and the error goes no further.
            await _files.AcceptInboundStreamAsync(new DataStream(RtdsHeader.Decode(header), tcp), ct).ConfigureAwait(false);
        }
        catch (Exception) { tcp.Dispose(); }
    }

    /// <summary>One RTDS over its own TCP connection: the end of the payload is a half-close,
    /// an abort a reset.</summary>
    private sealed class DataStream(RtdsHeader header, TcpClient tcp) : IRemoteDataStream
    {
        private readonly NetworkStream _stream = tcp.GetStream();
        public RtdsHeader Header => header;
        public Task SendHeaderAsync(CancellationToken ct) => _stream.WriteAsync(header.Encode(), ct).AsTask();
        public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct) => _stream.WriteAsync(data, ct).AsTask();
        public Task<int> ReadAsync(Memory<byte> buffer, CancellationToken ct) => _stream.ReadAsync(buffer, ct).AsTask();

        public Task CompleteWritesAsync(CancellationToken ct)
        {
            // Shutting down only the send side ends the payload while reads keep working.
            tcp.Client.Shutdown(SocketShutdown.Send);
            return Task.CompletedTask;
        }

        public void Abort(long errorCode)
        {
            // Linger on with a zero timeout makes the following Dispose reset the connection
            // instead of closing gracefully. A failure to set it is ignored.
            try { tcp.Client.LingerState = new LingerOption(true, 0); }
            catch (Exception) { }
            tcp.Dispose();
        }

        public ValueTask DisposeAsync()
        {
            tcp.Dispose();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Goes through a JsonNode so ControlJson frames it exactly like the services' JsonObject
    /// frames.
    /// </summary>
    private static byte[] Encode(RelayMessage message) =>
        ControlJson.Encode(JsonSerializer.SerializeToNode(message, WireOptions)!.AsObject());

    private Task Send(RelayMessage message)
    {
        if (_link is { } link) Enqueue(link, Encode(message));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns false once the link is closed, so SendFsOp can report that nothing was sent.
    /// </summary>
    private static bool Enqueue(Link link, byte[] frame)
    {
        lock (link.Queue)
        {
            if (link.Closed.IsCancellationRequested) return false;
            // The timestamp feeds the queue age in SendQueue.
            link.Queue.Enqueue((frame, Stopwatch.GetTimestamp()));
            link.QueuedBytes += frame.Length;
        }
        // Released after the frame is queued, so a woken writer always finds it at the head.
        link.Queued.Release();
        return true;
    }

    private static async Task WriteLoopAsync(Link link)
    {
        try
        {
            while (true)
            {
                // Waits for one queued frame or for the link to close.
                await link.Queued.WaitAsync(link.Closed.Token).ConfigureAwait(false);
                byte[] frame;
                // The frame stays at the head while it is written, so SendQueue counts it until
                // the write completes.
                lock (link.Queue) frame = link.Queue.Peek().Frame;
                await link.Stream.WriteAsync(frame, link.Closed.Token).ConfigureAwait(false);
                lock (link.Queue)
                {
                    link.Queue.Dequeue();
                    link.QueuedBytes -= frame.Length;
                }
            }
        }
        catch (Exception) { Close(link, "connection_lost"); }
    }

    /// <summary>While paired, a server probe and an end-to-end probe every 2 s.</summary>
    private async Task PingLoopAsync(Link link)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
            while (await timer.WaitForNextTickAsync(link.Closed.Token).ConfigureAwait(false))
            {
                // Ticks run from the start, but nothing is sent until the paired frame sets
                // link.Paired.
                if (!link.Paired) continue;
                Enqueue(link, Encode(_rtt.ServerPing()));
                // End-to-end probes are sent only when the monitor returns one.
                if (_rtt.AgentPing() is { } probe) Enqueue(link, Encode(probe));
            }
        }
        catch (OperationCanceledException) { }
    }

    // ---------------- receiving ----------------

    private void OnFrame(Link link, string line, CancellationToken ct)
    {
        // Lines still buffered after cancellation or close are dropped, so no event follows
        // DisposeAsync, a kick or a refusal.
        if (ct.IsCancellationRequested || link.Closed.IsCancellationRequested) return;
        var bytes = Encoding.UTF8.GetBytes(line);
        EventGeneration = link.Generation;
        // One byte is added for the newline that ends each NDJSON line.
        EventBytes = bytes.Length + 1;
        RelayMessage m;
        try
        {
            var frame = ControlJson.Decode(bytes);
            // A frame claimed by an endpoint service stops here and raises no event.
            if (_files.Handle(frame) || _sync.Handle(frame) || _exec.Handle(frame)) return;
            m = frame.Deserialize<RelayMessage>()!;
        }
        catch (Exception ex) when (ex is RemoteProtocolException or JsonException)
        {
            // A malformed frame is logged and skipped, and the link stays open.
            LogError?.Invoke("无效的中继消息：" + ex.Message);
            return;
        }
        // Unknown types match no case and are ignored.
        switch (m.Type)
        {
            case "paired":
                // Marks the link paired, which makes the session loop recover instead of failing
                // and starts the ping probes.
                link.Paired = true;
                ControllerId = m.ControllerId ?? "";
                AgentMachineId = m.MachineId ?? "";
                AgentHomeDir = m.HomeDir ?? "";
                AgentOs = m.Os ?? "";
                // A paired frame without agent_alive counts the agent as alive.
                IsAgentAlive = m.AgentAlive ?? true;
                _rtt.SetAgentOffline(!IsAgentAlive);
                CurrentState = State.Paired;
                IsRecovering = false;
                Paired?.Invoke(new PairedInfo(AgentMachineId, m.Code ?? "", AgentHomeDir, AgentOs));
                // With a live agent the terminal list is requested at once, and the answer comes
                // back as PtyListReceived.
                if (!IsAgentAlive) AgentOffline?.Invoke("agent_dead_at_pair");
                else Enqueue(link, Encode(new RelayMessage { Type = "pty.list" }));
                break;
            case "pair_failed":
                // The session loop ends on Refused without recovery. PairFailed is raised here, so
                // the loop raises nothing more.
                link.Refused = true;
                CurrentState = State.Disconnected;
                PairFailed?.Invoke(m.Error ?? "配对失败");
                Close(link, "pair_failed");
                break;
            case "controller.list":
                ControllerListReceived?.Invoke(m.Controllers ?? [], m.Limit ?? 0, m.Current ?? 0);
                break;
            case "controller.joined":
                ControllerJoined?.Invoke(m.ControllerId ?? "", m.Nickname ?? "");
                break;
            case "controller.left":
                ControllerLeft?.Invoke(m.ControllerId ?? "");
                break;
            case "kicked":
                // Kicked also ends the session loop without recovery or a Disconnected event.
                link.Kicked = true;
                CurrentState = State.Disconnected;
                Kicked?.Invoke(m.Reason ?? "", m.By ?? "");
                Close(link, "kicked");
                break;
            case "agent.offline":
                IsAgentAlive = false;
                _rtt.SetAgentOffline(true);
                AgentOffline?.Invoke(m.Reason ?? "");
                break;
            case "agent.online":
                IsAgentAlive = true;
                // Fields missing from agent.online keep their earlier values.
                AgentMachineId = m.MachineId ?? AgentMachineId;
                AgentHomeDir = m.HomeDir ?? AgentHomeDir;
                AgentOs = m.Os ?? AgentOs;
                _rtt.SetAgentOffline(false);
                AgentOnline?.Invoke(AgentMachineId);
                // Terminals are listed again once the agent returns.
                Enqueue(link, Encode(new RelayMessage { Type = "pty.list" }));
                break;
            case "pty.list":
                PtyListReceived?.Invoke(m.Ptys ?? []);
                break;
            case "pty.output":
                // Output without both pty_id and data is dropped.
                if (m.PtyId is { } outputId && m.Data is { } data) PtyOutput?.Invoke(outputId, data);
                break;
            case "pty.exited":
                PtyExited?.Invoke(m.PtyId ?? 0, m.ExitCode ?? 0);
                break;
            case "pty.error":
                // reason is preferred over error.
                PtyError?.Invoke(m.PtyId ?? 0, m.Reason ?? m.Error ?? "");
                break;
            case "fs.result":
                // FsResult's setters turn missing op, path, error or entries into empty values.
                FsResultReceived?.Invoke(new FsResult { Op = m.Op!, Path = m.Path!, Success = m.Success ?? false, Error = m.Error!, Entries = m.Entries! });
                break;
            case "latency_pong":
                // Only a pong the monitor turns into an rtt raises LatencyMeasured, but every
                // server pong raises RTTUpdated.
                if (_rtt.ReceiveServer(m) is { } rtt) LatencyMeasured?.Invoke((int)rtt, m.Cpu ?? 0, m.Mem ?? 0);
                RTTUpdated?.Invoke(_rtt.Snapshot());
                break;
            case "e2e_pong":
                if (_rtt.ReceiveAgent(m)) RTTUpdated?.Invoke(_rtt.Snapshot());
                break;
            case "data_stream" when m.RequestId is { } requestId:
                // Each claim runs on its own task, so the read loop is not held up. data_stream
                // frames without request_id match no case.
                _ = Task.Run(() => ClaimDataStreamAsync(requestId, ct));
                break;
        }
    }
}
