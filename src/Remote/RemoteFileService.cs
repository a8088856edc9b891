/*
 * Moves single files between this endpoint and peers over a relay: JSON control messages negotiate
 * each transfer, and a separate data stream carries the bytes. Control messages enter through
 * Handle, are queued per request id, and are run by DispatchAsync. Offers from peers go to
 * HandleOfferAsync after a consent check; copies started here go through CopyAsync and
 * HandleLocalReplyAsync. Inbound data streams arrive through AcceptInboundStreamAsync and may come
 * before their receiver exists, so they wait in _early for up to 5 s until AttachEarlyAsync claims
 * them, and ConsumeAsync then writes them. All per-transfer maps are guarded by _gate, and
 * FinishLocal settles each local copy once.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RelayTerm.Remote;

public sealed class RemoteFileService
{
    /// <summary>
    /// Buffer size for both the send and receive loops, so each read asks for at most 65,536 bytes.
    /// For example, a 150,000-byte file is sent as reads of 65,536, 65,536 and 18,928 bytes.
    /// </summary>
    private const int ChunkSize = 64 * 1024;
    /// <summary>
    /// Checked only when admitting a peer's offer, against receivers plus sending streams combined.
    /// CopyAsync does not check it.
    /// </summary>
    private const int MaxConcurrent = 8;
    /// <summary>
    /// Limit on inbound streams parked without a receiver. Once it is reached, a further stream
    /// with no registered receiver is refused as busy.
    /// </summary>
    private const int MaxEarlyStreams = 8;
    /// <summary>
    /// How long a parked stream waits for its receiver before it is aborted with stream_timeout.
    /// </summary>
    private const int EarlyStreamTtlMs = 5000;
    /// <summary>
    /// Inactivity limit for a single read. It restarts on every read, so a slow but steady sender
    /// is not cut off.
    /// </summary>
    private const int StreamIdleMs = 30000;
    private const int PlaceholderSize = 0;
    private static readonly string PlaceholderSha = new('0', 64);
    /// <summary>
    /// Handle returns false for any type not listed here. The comparison is ordinal, so the case
    /// must match exactly.
    /// </summary>
    private static readonly HashSet<string> HandledTypes = new(StringComparer.Ordinal)
    {
        "file_offer", "file_accept", "file_complete", "file_error", "file_cancel",
    };

    /// <summary>
    /// Whoever removes an entry from _early while holding _gate becomes responsible for disposing
    /// both its stream and its TTL source.
    /// </summary>
    private sealed class EarlyStream
    {
        public required IRemoteDataStream Stream { get; init; }
        public required CancellationTokenSource Ttl { get; init; }
    }

    /// <summary>
    /// State of a copy started by CopyAsync. It stays in _local until FinishLocal removes it, and
    /// its presence in _local is the "still pending" test used throughout the class.
    /// </summary>
    private sealed class LocalTransfer
    {
        public required Guid Id { get; init; }
        public required string Direction { get; init; }   // push (local→remote) | pull
        public required string TargetId { get; init; }
        public required string RemotePath { get; init; }
        public required string LocalPath { get; init; }
        public required bool Overwrite { get; init; }
        public required int TimeoutMs { get; init; }
        /// <summary>
        /// For a push, Size and Sha come from the opened local file; for a pull, they come from the
        /// peer's file_accept. Either way they must match the size and digest in the final
        /// file_complete.
        /// </summary>
        public ulong Size { get; set; }
        public string Sha { get; set; } = "";
        public Action<ulong, ulong>? Progress { get; init; }
        public required TaskCompletionSource<JsonObject> Completion { get; init; }
        /// <summary>
        /// Holds the opened local file between sending the offer and receiving the accept.
        /// HandleLocalReplyAsync clears it when handing the file to SendSourceAsync; otherwise
        /// FinishLocal disposes it.
        /// </summary>
        public OpenSource? Source { get; set; }
        public CancellationTokenSource? Timeout { get; set; }
    }

    private readonly EndpointConsent _consent;
    private readonly IRemoteTransport _transport;
    /// <summary>
    /// Tracks peer offers through begin, watchdog arming, commit, cancel and ended. Ended ids are
    /// ignored from then on.
    /// </summary>
    private readonly PendingTargetRequests _authorization = new();
    private readonly object _gate = new();
    /// <summary>
    /// Request ids currently writing an incoming file. This covers both peer pushes and local
    /// pulls.
    /// </summary>
    private readonly Dictionary<Guid, FileReceiver> _receivers = new();
    /// <summary>
    /// Streams currently carrying an outgoing file. Admission also counts them to reject duplicate
    /// ids and to enforce the concurrency limit.
    /// </summary>
    private readonly Dictionary<Guid, IRemoteDataStream> _sending = new();
    private readonly Dictionary<Guid, EarlyStream> _early = new();
    private readonly Dictionary<Guid, LocalTransfer> _local = new();
    /// <summary>
    /// Destination paths of registered receivers, compared case-insensitively. Two transfers
    /// therefore cannot write the same file, even with paths that differ only in case.
    /// </summary>
    private readonly HashSet<string> _targetPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids whose inbound stream is already taken, whether parked or being consumed. An id is
    /// removed when its stream ends, so a later stream for the same id can be accepted.
    /// </summary>
    private readonly HashSet<Guid> _claimedStreams = new();
    // Per-request serialisation. Independent transfers run in parallel; same-id
    // control events keep their arrival order.
    private readonly Dictionary<Guid, Task> _chains = new();
    // Bounds offer RAM across request ids, while one id cannot monopolise it.
    private readonly EndpointWorkBudget _receiveBudget = new();

    /// <summary>
    /// When no consent object is supplied, a new EndpointConsent is used.
    /// </summary>
    public RemoteFileService(IRemoteTransport transport, EndpointConsent? consent = null)
    { _transport = transport; _consent = consent ?? new EndpointConsent(); }

    public event Action<string>? Log;
    public event Action<TransferActivity>? Activity;

    private void Emit(TransferActivity activity)
    {
        // A listener that throws is logged and swallowed, so a faulty sink cannot abort the
        // transfer step that emitted the activity.
        try { Activity?.Invoke(activity); }
        catch (Exception ex) { Log?.Invoke($"transfer activity sink threw: {ex.Message}"); }
    }

    private void EmitProgress(Guid id, ulong bytes, ulong total)
        => Emit(new TransferActivity(id, TransferPhase.Progress, TransferOrigin.Local, "file", "", "", "", bytes, total, 0, 0, "", 0));
    private void EmitEnd(Guid id, string code)
        => Emit(new TransferActivity(id, TransferPhase.Ended, TransferOrigin.Local, "file", "", "", "", 0, 0, 0, 0, code, 0));

    /// <summary>Returns true when this service owns the message type.</summary>
    public bool Handle(JsonObject message)
    {
        // Every handled type returns true, even when the message is dropped. Only a missing or
        // unknown type returns false.
        var type = JsonField.String(message, "type");
        if (type is null || !HandledTypes.Contains(type)) return false;
        var id = RelayUuid.Parse(message, "request_id");
        if (id is null)
        {
            // Malformed file_offer with no request_id: nothing to correlate.
            if (type == "file_offer")
            {
                // Only a malformed offer gets a reply, and it echoes request_id as given. Other
                // handled types without a parseable id are swallowed.
                var raw = JsonField.String(message, "request_id") ?? "";
                _transport.SendControl(new JsonObject { ["type"] = "file_error",
                    ["request_id"] = raw, ["code"] = "invalid_request" });
            }
            return true;
        }
        // This reservation is released when Handle returns. The object from budget.Transfer() is
        // owned by the queued work, which disposes it only after DispatchAsync finishes.
        using var budget = _receiveBudget.Reserve(message);
        // Any message for a request that has already ended is dropped.
        if (_authorization.IsEnded(id.Value)) return true;
        // A cancel or error for a request still pending authorization, for example one waiting on
        // consent, is settled here and not queued. Without this, it would wait behind the offer in
        // the same chain.
        if ((type is "file_cancel" or "file_error") && _authorization.Cancel(id.Value, "cancelled")) return true;

        // Begin before queuing so its watchdog includes queue time. Offers wait
        // for any other request's active directory prepublication their paths.
        var request = type == "file_offer" ? _authorization.Begin(id.Value) : null;
        // When Begin yields no request, the offer is dropped without a reply.
        if (type == "file_offer" && request is null) return true;
        // The barrier is taken when the message arrives. Non-offer messages never wait on it.
        var barrier = type == "file_offer"
            ? DirectoryBarrier?.Invoke() ?? Task.CompletedTask : Task.CompletedTask;
        var queued = budget.Transfer();
        EnqueueForRequest(id.Value, async () =>
        {
            using (queued) await DispatchAsync(message, type, id.Value, barrier, request).ConfigureAwait(false);
        });
        return true;
    }

    internal Func<Task>? DirectoryBarrier { get; set; }

    /// <summary>
    /// Chains work per request id. Each new item runs after the previous tail finishes, whether
    /// that tail succeeded or faulted, because ContinueWith ignores the antecedent's outcome.
    /// Unwrap makes the chain wait for the async work itself rather than just its start. For
    /// example, a file_accept followed by a file_complete for one id run strictly in that order.
    /// </summary>
    private void EnqueueForRequest(Guid id, Func<Task> work)
    {
        lock (_chains)
        {
            var prev = _chains.TryGetValue(id, out var t) ? t : Task.CompletedTask;
            var next = prev.ContinueWith(_ => work(), TaskScheduler.Default).Unwrap();
            _chains[id] = next;
            // The cleanup removes the entry only if it is still the tail. If newer work was
            // appended meanwhile, that link stays, so the map only holds ids with queued work.
            next.ContinueWith(
                completed =>
                {
                    lock (_chains)
                    {
                        if (_chains.TryGetValue(id, out var current) && ReferenceEquals(current, next))
                            _chains.Remove(id);
                    }
                },
                TaskScheduler.Default);
        }
    }

    private async Task DispatchAsync(
        JsonObject message,
        string type,
        Guid id,
        Task directoryBarrier,
        PendingTargetRequests.Request? request)
    {
        try
        {
            // Drops a non-offer message whose request ended while it waited in the queue.
            if (type != "file_offer" && _authorization.IsEnded(id)) return;
            LocalTransfer? transfer;
            // Replies to copies started here go to HandleLocalReplyAsync. A file_cancel never
            // does; it falls to the switch and unwinds the transfer.
            lock (_gate) _local.TryGetValue(id, out transfer);
            if (transfer is not null && type is "file_accept" or "file_complete" or "file_error")
            {
                await HandleLocalReplyAsync(message, type, transfer).ConfigureAwait(false);
                return;
            }
            switch (type)
            {
                case "file_offer":
                    // The barrier wait is bounded by the request token, so the watchdog and any
                    // cancellation still apply while waiting.
                    await directoryBarrier.WaitAsync(request!.Token).ConfigureAwait(false);
                    await HandleOfferAsync(message, id, request!).ConfigureAwait(false);
                    break;
                case "file_cancel":
                    // When the peer cancels, any stream or receiver for the id is unwound and the
                    // cancellation is confirmed with file_error "cancelled".
                    Cancel(id);
                    SendFileError(id, "cancelled");
                    break;
                case "file_error":
                    // No reply is sent for a peer's error, so the two endpoints do not keep
                    // trading file_error messages.
                    Cancel(id);
                    break;
                case "file_complete":
                    // The peer finished reading an RTDS we were still writing:
                    // drop our send stream reference and end the served pull.
                    lock (_gate) _sending.Remove(id);
                    EmitEnd(id, "file_complete");
                    break;
            }
        }
        catch (OperationCanceledException) { SendFileError(id, request!.ErrorCode); }
        catch (Exception ex) { Log?.Invoke($"file dispatch {type} {RelayUuid.ToRelayString(id)}: {ex.Message}"); SendFileError(id, "internal_error", ex.Message); }
        finally { request?.Dispose(); }
    }

    // ---------------- remote offer ----------------

    private async Task HandleOfferAsync(JsonObject message, Guid id, PendingTargetRequests.Request request)
    {
        // `started` records whether the Started activity was emitted. If so, failure is reported
        // only through file_error; if not, a Refused activity is emitted as well.
        FileReceiver? receiver = null;
        var started = false;
        try
        {
            // Stops right away if the request was cancelled or timed out while it waited in the
            // queue.
            request.Check();
            // Same caller-owned, bounded total timeout as copy.
            var rawTimeout = JsonField.Integer(message, "timeout_ms");
            // A timeout_ms that is present but not an integer is rejected. When it is absent, the
            // default is 300,000 ms. Accepted values run from 1 to 3,600,000 ms, and Arm starts
            // the watchdog, which then also covers the consent wait.
            if (message.ContainsKey("timeout_ms") && rawTimeout is null)
                throw new FileFailure("invalid_request", "timeout_ms must be an integer");
            var timeout = rawTimeout ?? 300_000;
            if (timeout is < 1 or > 3_600_000)
                throw new FileFailure("invalid_request", "invalid timeout_ms");
            request.Arm(timeout);
            var direction = JsonField.String(message, "direction");
            var path = JsonField.String(message, "path")
                ?? throw new FileFailure("invalid_request", "path is required");

            if (direction == "push")
            {
                // Optional push fields are type- and range-checked only when present. When absent,
                // the same defaults as the create call below apply: mode 420, mtime 0, overwrite
                // false.
                if (message.ContainsKey("mode"))
                {
                    var rawMode = JsonField.Integer(message, "mode");
                    if (rawMode is null or < 0 or > 4095)
                        throw new FileFailure("invalid_request", "mode must be 0..4095");
                }
                if (message.ContainsKey("mtime_ms"))
                {
                    var rawMtime = JsonField.Integer(message, "mtime_ms");
                    if (rawMtime is null || rawMtime < 0)
                        throw new FileFailure("invalid_request", "mtime_ms must be non-negative");
                }
                if (message.ContainsKey("overwrite") && JsonField.Boolean(message, "overwrite") is null)
                    throw new FileFailure("invalid_request", "overwrite must be boolean");
                // size is required and may not exceed EndpointPolicy.MaxFileSize; see
                // RequiredSize.
                var size = RequiredSize(message);
                var sha = JsonField.String(message, "sha256");
                // Reject a bad peer descriptor *before* the user can approve it.
                FileReceiver.ValidateTarget(
                    path,
                    size,
                    sha,
                    (int)(JsonField.Integer(message, "mode") ?? 420),
                    JsonField.Integer(message, "mtime_ms") ?? 0,
                    JsonField.Bool(message, "overwrite", false),
                    true);
            }
            else if (direction == "pull")
            {
                // Validate + size-check before consent, so an unreadable /
                // oversized source never even reaches the approval dialog.
                path = SafePath.Normalize(path);
                // A pull source must lie under a configured root.
                if (SafePath.ContainingRoot(path) is null)
                    throw new FileFailure("path_outside_root", "");
                LocalFile.RejectReparsePointsAlongPath(path);
                if (!File.Exists(path))
                    throw new FileFailure("io_error", "source file does not exist");
                // Uses the file length at this moment. SendSourceAsync later detects a file that
                // grew or shrank.
                if ((ulong)new FileInfo(path).Length > EndpointPolicy.MaxFileSize)
                    throw new FileFailure("too_large", "");
            }
            else throw new FileFailure("invalid_request", "direction must be push or pull");

            // Global and per-id admission fail before a local approval dialog.
            lock (_gate)
            {
                // Checked under _gate: an id already receiving or sending is rejected as busy, as
                // is any offer once 8 transfers are active.
                if (_receivers.ContainsKey(id) || _sending.ContainsKey(id))
                    throw new FileFailure("busy", "request_id already in flight");
                if ((_receivers.Count + _sending.Count) >= MaxConcurrent)
                    throw new FileFailure("busy", "too many concurrent transfers");
            }

            // Consent gets the peer's source_id and text built from the direction and path. The
            // wait is bounded by the request token, and the Check that follows catches a cancel
            // that landed during the dialog.
            var decision = await _consent.EnsureTrustedAsync(JsonField.String(message, "source_id"), "文件 " + direction + "：" + path, request.Token)
                .ConfigureAwait(false);
            request.Check();
            if (!decision.Trusted)
                throw new FileFailure("permission_denied",
                    decision.Error.Length > 0 ? decision.Error : "source is not trusted");

            if (direction == "push")
            {
                // accept → wait for the initiator's RTDS → verify → atomic write.
                request.Commit(() =>
                {
                    receiver = FileReceiver.Create(
                        id, JsonField.String(message, "path") ?? throw new FileFailure("invalid_request", "path is required"),
                        RequiredSize(message), JsonField.String(message, "sha256"),
                        (int)(JsonField.Integer(message, "mode") ?? 420),
                        JsonField.Integer(message, "mtime_ms") ?? 0,
                        JsonField.Bool(message, "overwrite", false),
                        true, null);
                    Register(id, receiver);
                });
                Emit(new TransferActivity(id, TransferPhase.Started, TransferOrigin.Remote, "file", "push", receiver!.TargetPath, "", 0, receiver.ExpectedSize, 0, 0, "", 0));
                started = true;
                // The accept always carries offset 0, so every transfer starts from the first
                // byte.
                _transport.SendControl(new JsonObject
                {
                    ["type"] = "file_accept", ["request_id"] = RelayUuid.ToRelayString(id), ["offset"] = 0,
                });
                // Consumes a stream that arrived early. If none is parked,
                // AcceptInboundStreamAsync later finds this receiver in _receivers and consumes
                // the stream directly.
                await AttachEarlyAsync(id, receiver!).ConfigureAwait(false);
            }
            else if (direction == "pull")
            {
                var source = await OpenSource.OpenAsync(
                    JsonField.String(message, "path") ?? throw new FileFailure("invalid_request", "path is required"),
                    true, request.Token).ConfigureAwait(false);
                // A cancel during the open or hash would otherwise leak the opened file.
                try { request.Check(); }
                catch
                {
                    source.Dispose();
                    throw;
                }
                // The accept carries the source metadata, because the initiator's
                // HandleLocalReplyAsync requires sha256, mode and mtime_ms to build its receiver.
                _transport.SendControl(new JsonObject
                {
                    ["type"] = "file_accept", ["request_id"] = RelayUuid.ToRelayString(id),
                    ["offset"] = 0, ["size"] = source.Size, ["sha256"] = source.Sha256,
                    ["mode"] = source.Mode, ["mtime_ms"] = source.MtimeMs,
                });
                Emit(new TransferActivity(id, TransferPhase.Started, TransferOrigin.Remote, "file", "pull", JsonField.String(message, "path") ?? "", "", 0, source.Size, 0, 0, "", 0));
                started = true;
                // The request is passed as authorization, so recording the stream in _sending is
                // what commits it.
                await SendSourceAsync(id, source, RtdsDirection.TargetToSource, progress: null, local: null, authorization: request).ConfigureAwait(false);
            }
            else throw new FileFailure("invalid_request", "direction must be push or pull");
        }
        catch (OperationCanceledException)
        {
            Cancel(id);
            // A watchdog expiry, code "timeout", is reported to the peer as stream_timeout. Other
            // codes pass through unchanged.
            SendFileError(id, request.ErrorCode == "timeout" ? "stream_timeout" : request.ErrorCode);
        }
        catch (Exception ex)
        {
            Cancel(id);
            // Translate turns any exception into a code and detail. For example, a FileFailure
            // keeps its own code.
            var failure = LocalFile.Translate(ex);
            if (!started)
                Emit(new TransferActivity(
                    id, TransferPhase.Refused, TransferOrigin.Remote, "file",
                    JsonField.String(message, "direction") ?? "", JsonField.String(message, "path") ?? "",
                    "", 0, JsonField.UInt64(message, "size") ?? 0, 0, 0, failure.Code, 0));
            SendFileError(id, failure.Code, failure.Detail);
        }
    }

    // ---------------- local copy ----------------

    public async Task<JsonObject> CopyAsync(
        string targetId,
        string direction,
        string remotePath,
        string localPath,
        bool overwrite = false,
        int timeoutMs = 300_000,
        Action<ulong, ulong>? progress = null,
        CancellationToken ct = default)
    {
        // Returns a JSON object instead of throwing: the peer's terminal message or a locally
        // built file_error. These early checks return before anything is registered or emitted;
        // for example, timeoutMs 0 gives invalid_request.
        var id = RelayUuid.New();
        if (direction is not ("push" or "pull"))
            return FileErrorObject(id, "invalid_request", "direction must be push or pull");
        if (timeoutMs is < 1 or > 3_600_000)
            return FileErrorObject(id, "invalid_request", "timeout_ms must be 1..3600000");
        if (string.IsNullOrEmpty(targetId))
            return FileErrorObject(id, "invalid_request", "target_id is required");
        if (!_transport.IsConnected)
            return FileErrorObject(id, "connection_lost", "relay connection is not available");

        var transfer = new LocalTransfer
        {
            Id = id, Direction = direction, TargetId = targetId, RemotePath = remotePath,
            LocalPath = localPath, Overwrite = overwrite, TimeoutMs = timeoutMs, Progress = progress,
            Completion = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously),
        };
        // Registered before any message is sent, so a fast reply can find the transfer. The
        // timeout is armed straight after.
        lock (_gate) _local[id] = transfer;
        Emit(new TransferActivity(id, TransferPhase.Started, TransferOrigin.Local, "file", direction, remotePath, localPath, 0, 0, 0, 0, "", 0));
        ArmTimeout(transfer);

        // Caller cancellation tells the peer, unwinds streams and receivers, and settles the
        // result. The registration is disposed when CopyAsync returns.
        using var abort = ct.CanBeCanceled
            ? ct.Register(() =>
            {
                _transport.SendControl(new JsonObject
                {
                    ["type"] = "file_cancel", ["request_id"] = RelayUuid.ToRelayString(id),
                });
                Cancel(id);
                FinishLocal(id, FileErrorObject(id, "cancelled", "cancelled by caller"));
            })
            : default;
        try
        {
            if (direction == "push")
            {
                OpenSource source;
                try { source = await OpenSource.OpenAsync(localPath, false, ct).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    var failure = LocalFile.Translate(ex);
                    FinishLocal(id, FileErrorObject(id, failure.Code, failure.Detail));
                    return await transfer.Completion.Task.ConfigureAwait(false);
                }
                bool pending;
                // The pending check and storing the source happen together under _gate. The source
                // is therefore either stored, and disposed later by FinishLocal, or disposed right
                // here.
                lock (_gate) { pending = _local.ContainsKey(id); if (pending) transfer.Source = source; }
                if (!pending)
                {
                    // The timeout ended the transfer while the source was being hashed.
                    source.Dispose();
                    return await transfer.Completion.Task.ConfigureAwait(false);
                }
                transfer.Size = source.Size;
                transfer.Sha = source.Sha256;
                progress?.Invoke(0, source.Size);
                // The push offer carries full metadata so the peer can validate it before asking
                // for consent.
                _transport.SendControl(new JsonObject
                {
                    ["type"] = "file_offer", ["request_id"] = RelayUuid.ToRelayString(id),
                    ["target_id"] = targetId, ["direction"] = "push", ["path"] = remotePath,
                    ["size"] = source.Size, ["sha256"] = source.Sha256,
                    ["mode"] = source.Mode, ["mtime_ms"] = source.MtimeMs,
                    ["overwrite"] = overwrite, ["timeout_ms"] = timeoutMs,
                });
            }
            else
            {
                // A pull offer carries no local file. The size, digest and metadata the receiver
                // checks come from the peer's file_accept in HandleLocalReplyAsync.
                _transport.SendControl(new JsonObject
                {
                    ["type"] = "file_offer", ["request_id"] = RelayUuid.ToRelayString(id),
                    ["target_id"] = targetId, ["direction"] = "pull", ["path"] = remotePath,
                    ["size"] = PlaceholderSize, ["sha256"] = PlaceholderSha,
                    ["mode"] = 0, ["mtime_ms"] = 0,
                    ["overwrite"] = overwrite, ["timeout_ms"] = timeoutMs,
                });
            }
            // Waits for the terminal object. FinishLocal uses TrySetResult, so only the first
            // terminal outcome is returned.
            return await transfer.Completion.Task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            FinishLocal(id, FileErrorObject(id, "internal_error", ex.Message));
            return await transfer.Completion.Task.ConfigureAwait(false);
        }
    }

    /// <summary>Peer replies to a transfer this endpoint originated.</summary>
    private async Task HandleLocalReplyAsync(JsonObject message, string type, LocalTransfer transfer)
    {
        var id = transfer.Id;
        // The peer's file_error becomes the caller's result as received.
        if (type == "file_error")
        {
            Cancel(id);
            FinishLocal(id, message);
            return;
        }
        if (type == "file_complete")
        {
            // The peer's completion must echo exactly the size and digest recorded for this
            // transfer; a difference ends the copy as size_mismatch.
            if (JsonField.UInt64(message, "size") != transfer.Size
                || JsonField.String(message, "sha256") != transfer.Sha)
            {
                FinishLocal(id, FileErrorObject(id, "size_mismatch", "peer reported a different size or digest than the offer"));
                return;
            }
            FinishLocal(id, message);
            return;
        }

        if (transfer.Direction == "push")
        {
            var source = transfer.Source;
            // Anything other than offset 0, or a source already released, cancels the peer's side
            // and fails the copy.
            if (JsonField.UInt64(message, "offset") != 0 || source is null)
            {
                _transport.SendControl(new JsonObject
                    { ["type"] = "file_cancel", ["request_id"] = RelayUuid.ToRelayString(id) });
                FinishLocal(id, FileErrorObject(id, "invalid_request", "accept offset must be 0"));
                return;
            }
            // Clearing Source hands ownership to SendSourceAsync, so FinishLocal will not dispose
            // the file a second time.
            transfer.Source = null;
            await SendSourceAsync(id, source, RtdsDirection.SourceToTarget, transfer.Progress, transfer).ConfigureAwait(false);
            return;
        }

        try
        {
            var size = RequiredSize(message);
            var sha = JsonField.String(message, "sha256");
            var mode = JsonField.Integer(message, "mode");
            var mtime = JsonField.Integer(message, "mtime_ms");
            // A pull accept must carry a valid sha256 plus mode and mtime_ms. Size is checked
            // through RequiredSize.
            if (!LocalFile.IsValidSha256(sha) || mode is null || mtime is null)
                throw new FileFailure("invalid_request", "pull accept is missing metadata");
            transfer.Size = size;
            transfer.Sha = sha!;
            // Register may throw busy if another transfer writes the same local path; the catch
            // below then cancels the peer.
            var receiver = FileReceiver.Create(
                id, transfer.LocalPath, size, sha, (int)mode.Value, mtime.Value,
                transfer.Overwrite, false, transfer.Progress);
            Register(id, receiver);
            transfer.Progress?.Invoke(0, size);
            await AttachEarlyAsync(id, receiver).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            var failure = LocalFile.Translate(ex);
            _transport.SendControl(new JsonObject
                { ["type"] = "file_cancel", ["request_id"] = RelayUuid.ToRelayString(id) });
            Cancel(id);
            FinishLocal(id, FileErrorObject(id, failure.Code, failure.Detail));
        }
    }

    // ---------------- RTDS transfers ----------------

    /// <summary>Sends the RTDS for an accepted transfer, then (for local
    /// transfers) delivers terminal errors into the local completion slot.</summary>
    private async Task SendSourceAsync(Guid id, OpenSource source, RtdsDirection direction,
                                       Action<ulong, ulong>? progress, LocalTransfer? local,
                                       PendingTargetRequests.Request? authorization = null)
    {
        IRemoteDataStream stream;
        try
        {
            // Opening the stream is not cancellable here; the transfer is bounded instead by the
            // watchdog or local timeout calling Cancel. An open failure is reported as
            // connection_lost.
            stream = await _transport.OpenDataStreamAsync(new RtdsHeader(id, direction, source.Size, RtdsKind.File, 0), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            source.Dispose();
            SourceSendFailed(id, "connection_lost", ex.Message, local);
            return;
        }
        // For a peer's pull, the stream is recorded through authorization.Commit. If the commit
        // throws because the request was cancelled or timed out, the stream and source are
        // released and the exception goes on to HandleOfferAsync's catch.
        if (authorization is not null)
        {
            Exception? commit = null;
            try { authorization.Commit(() => { lock (_gate) _sending[id] = stream; }); }
            catch (Exception ex) { commit = ex; }
            if (commit is not null)
            {
                stream.Abort((long)RtdsErrorCode.Cancelled);
                await stream.DisposeAsync().ConfigureAwait(false);
                source.Dispose();
                throw commit;
            }
        }
        else lock (_gate) _sending[id] = stream;
        try
        {
            await stream.SendHeaderAsync(CancellationToken.None).ConfigureAwait(false);
            progress?.Invoke(0, source.Size);
            var buffer = new byte[ChunkSize];
            ulong sent = 0;
            while (sent < source.Size)
            {
                // Never asks for more than remains. For a 100,000-byte file, the reads request
                // 65,536 and then 34,464 bytes. A zero read before the end means the file shrank.
                var want = (int)Math.Min((ulong)buffer.Length, source.Size - sent);
                var n = await source.Stream.ReadAsync(buffer.AsMemory(0, want), CancellationToken.None)
                    .ConfigureAwait(false);
                if (n <= 0) throw new FileFailure("source_changed", $"source ended at {sent} of {source.Size} bytes");
                await stream.WriteAsync(buffer.AsMemory(0, n), CancellationToken.None).ConfigureAwait(false);
                sent += (ulong)n;
                progress?.Invoke(sent, source.Size);
                EmitProgress(id, sent, source.Size);
            }
            // Complete the RTDS once, after every source byte has been written.
            await stream.CompleteWritesAsync(CancellationToken.None).ConfigureAwait(false);
            // A further byte means the file grew. StillUnchanged covers any other change seen
            // since the file was opened.
            if (source.Stream.ReadByte() != -1 || !source.StillUnchanged())
                throw new FileFailure("source_changed", "source changed during transfer");
            // Waits up to 30 s for the receiver to finish its own direction before releasing the
            // stream.
            await DrainAsync(stream).ConfigureAwait(false);
            progress?.Invoke(source.Size, source.Size);
        }
        catch (Exception ex)
        {
            var failure = LocalFile.Translate(ex);
            // Any failure aborts the stream as cancelled, then reports to the local caller or the
            // peer through SourceSendFailed.
            stream.Abort((long)RtdsErrorCode.Cancelled);
            SourceSendFailed(id, failure.Code, failure.Detail, local);
        }
        finally
        {
            // Runs in every outcome. If a file_complete already removed the id from _sending, the
            // Remove does nothing.
            lock (_gate) _sending.Remove(id);
            source.Dispose();
            await stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Reads the stream to its end (the receiver finishing the
    /// direction counts), with a timeout. Reverse payload is a fault.</summary>
    private static async Task DrainAsync(IRemoteDataStream stream)
    {
        // The small buffer only detects unexpected reverse bytes. A timeout or an aborted stream
        // is swallowed; only a protocol violation reaches SendSourceAsync's catch.
        var buffer = new byte[256];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            var n = await stream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false);
            if (n > 0) throw RemoteProtocolException.InvalidDataStream("Unexpected reverse RTDS payload");
        }
        catch (OperationCanceledException) { }
        catch (RemoteProtocolException) { throw; }
        catch { /* stream aborted early — already settled */ }
    }

    private void SourceSendFailed(Guid id, string code, string message, LocalTransfer? local)
    {
        // A local push cancels the peer and settles the caller. A peer's pull gets a file_error
        // instead.
        if (local is not null)
        {
            _transport.SendControl(new JsonObject
                { ["type"] = "file_cancel", ["request_id"] = RelayUuid.ToRelayString(id) });
            FinishLocal(id, FileErrorObject(id, code, message));
        }
        else SendFileError(id, code, message);
    }

    /// <summary>relayd hands over each RTDS addressed to this endpoint. The
    /// matching control event (file_offer) may arrive or not; if it does not
    /// claim the stream within 5 s the RTDS is aborted and the request fails.</summary>
    public async Task AcceptInboundStreamAsync(IRemoteDataStream stream, CancellationToken ct)
    {
        var id = stream.Header.RequestId;
        // Rejects a stream of another kind, one longer than MaxFileSize, or one for a request that
        // has already ended.
        if (stream.Header.Kind != RtdsKind.File || stream.Header.Length > EndpointPolicy.MaxFileSize)
        {
            stream.Abort((long)RtdsErrorCode.InvalidRequest);
            await stream.DisposeAsync().ConfigureAwait(false);
            return;
        }
        if (_authorization.IsEnded(id))
        {
            stream.Abort((long)RtdsErrorCode.InvalidRequest);
            await stream.DisposeAsync().ConfigureAwait(false);
            return;
        }
        FileReceiver? existing;
        CancellationTokenSource ttl;
        CancellationToken expiry;
        lock (_gate)
        {
            // A reconnect may replay the RTDS while its original reader is
            // still active/early. Never give one request id two readers.
            if (!_claimedStreams.Add(id))
            {
                stream.Abort((long)RtdsErrorCode.InvalidRequest);
                _ = stream.DisposeAsync();
                // StreamFailed runs on the thread pool, so it does not run while _gate is held.
                _ = Task.Run(() => StreamFailed(
                    id, "duplicate_stream", "a data stream for this request is already in flight"));
                return;
            }
            // If a receiver already exists, the stream is consumed at once below; otherwise it is
            // parked in _early.
            _receivers.TryGetValue(id, out existing);
            if (existing is null && _early.Count >= MaxEarlyStreams)
            {
                _claimedStreams.Remove(id);
                // relayd already consumed its bounded claim. Cancel before the
                // event can create a receiver that would never receive its RTDS.
                stream.Abort((long)RtdsErrorCode.InvalidRequest);
                _ = stream.DisposeAsync();
                _ = Task.Run(() => StreamFailed(id, "busy", "too many unclaimed data streams"));
                return;
            }
            ttl = new CancellationTokenSource(EarlyStreamTtlMs);
            // Taken under the lock: a claim right after it may dispose the source.
            expiry = ttl.Token;
            if (existing is null) _early[id] = new EarlyStream { Stream = stream, Ttl = ttl };
        }
        // The direct path never parks the stream, so its unused TTL source is disposed.
        if (existing is not null) { ttl.Dispose(); await ConsumeAsync(stream, existing, ct).ConfigureAwait(false); return; }

        // The callback only acts if the entry is still parked. If AttachEarlyAsync or Cancel
        // removed it first, expiry does nothing.
        expiry.Register(() =>
        {
            EarlyStream? claimed;
            lock (_gate)
            {
                if (!_early.TryGetValue(id, out claimed)) return;
                _early.Remove(id);
            }
            // Frees the id so a later stream for the same request can be accepted.
            lock (_gate) _claimedStreams.Remove(id);
            claimed.Stream.Abort((long)RtdsErrorCode.InvalidRequest);
            _ = claimed.Stream.DisposeAsync();
            StreamFailed(id, "stream_timeout", "no control route claimed the stream within 5s");
        });
    }

    private void StreamFailed(Guid id, string code, string detail)
    {
        // A request still pending authorization is cancelled with this code; otherwise the peer
        // gets a file_error.
        if (_authorization.IsEnded(id)) return;
        if (!_authorization.Cancel(id, code)) SendFileError(id, code, detail);
    }

    private async Task AttachEarlyAsync(Guid id, FileReceiver receiver)
    {
        EarlyStream early;
        lock (_gate)
        {
            // No parked stream yet: a later arrival takes the direct path in
            // AcceptInboundStreamAsync.
            if (!_early.TryGetValue(id, out early!)) return;
            _early.Remove(id);
        }
        early.Ttl.Dispose();
        await ConsumeAsync(early.Stream, receiver, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>Receives one RTDS into its FileReceiver: validate header,
    /// stream-hash while writing, verify, atomic-replace.</summary>
    private async Task ConsumeAsync(IRemoteDataStream stream, FileReceiver receiver, CancellationToken ct)
    {
        var id = receiver.Id;
        // The expected header direction depends on the transfer: TargetToSource for a local pull,
        // otherwise SourceToTarget for a peer's push. The header length must also equal the
        // receiver's expected size.
        var direction = RtdsDirection.SourceToTarget;
        // pull = the initiator downloads: its data stream flows target → source.
        lock (_gate)
            if (_local.TryGetValue(id, out var localTransfer) && localTransfer.Direction == "pull")
                direction = RtdsDirection.TargetToSource;
        if (stream.Header.Length != receiver.ExpectedSize || stream.Header.Direction != direction)
        {
            lock (_gate) _claimedStreams.Remove(id);
            stream.Abort((long)RtdsErrorCode.InvalidRequest);
            await stream.DisposeAsync().ConfigureAwait(false);
            FailReceiver(id, "size_mismatch",
                $"header length {stream.Header.Length} direction {stream.Header.Direction} " +
                $"does not match the route ({receiver.ExpectedSize}, {direction})");
            return;
        }
        try
        {
            var buffer = new byte[ChunkSize];
            while (receiver.Received < receiver.ExpectedSize)
            {
                var n = await ReadWithIdleTimeoutAsync(stream, buffer, ct).ConfigureAwait(false);
                if (n <= 0) throw new FileFailure("truncated_stream", "");
                await receiver.AppendAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                EmitProgress(id, receiver.Received, receiver.ExpectedSize);
            }
            // Stop at the expected length; any further byte from the sender
            // is rejected.
            var overrun = await ReadWithIdleTimeoutAsync(stream, buffer, ct).ConfigureAwait(false);
            if (overrun > 0) throw new FileFailure("length_mismatch", "");
            // Commit runs before file_complete is sent. Unregister then frees the path, and
            // CompleteWritesAsync ends this side so the sender's drain can finish.
            var sha = receiver.Commit();   // verify + atomic replace + metadata
            Unregister(id);
            await stream.CompleteWritesAsync(ct).ConfigureAwait(false);
            var complete = new JsonObject
            {
                ["type"] = "file_complete", ["request_id"] = RelayUuid.ToRelayString(id),
                ["size"] = receiver.ExpectedSize, ["sha256"] = sha,
            };
            _transport.SendControl(complete);
            EmitEnd(id, "file_complete");
            bool local;
            lock (_gate) local = _local.ContainsKey(id);
            // For a local pull, the caller's result is the same file_complete sent to the peer.
            if (local) FinishLocal(id, complete);
        }
        catch (Exception ex)
        {
            var failure = LocalFile.Translate(ex);
            stream.Abort((long)RtdsErrorCode.Cancelled);
            FailReceiver(id, failure.Code, failure.Detail);
        }
        finally
        {
            // Runs in every outcome so the id can receive a stream again.
            lock (_gate) _claimedStreams.Remove(id);
            await stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// Inactivity timeout around ReadAsync: no payload progress for 30 seconds
    /// is a fault; pure user cancellation keeps its own code.
    private static async Task<int> ReadWithIdleTimeoutAsync(
        IRemoteDataStream stream, byte[] buffer, CancellationToken ct)
    {
        // Linked to the caller's token, with the timer restarted for each read. A caller cancel
        // stays an OperationCanceledException; only idle expiry becomes stream_timeout.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        idle.CancelAfter(StreamIdleMs);
        try { return await stream.ReadAsync(buffer, idle.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new FileFailure("stream_timeout", "no payload progress for 30 seconds");
        }
    }

    private void Register(Guid id, FileReceiver receiver)
    {
        lock (_gate)
        {
            // On a path collision, the receiver is disposed here before throwing, so callers never
            // need to dispose it.
            if (!_targetPaths.Add(receiver.TargetPath))
            {
                receiver.Dispose();
                throw new FileFailure("busy", "another transfer already targets this path");
            }
            _receivers[id] = receiver;
        }
    }

    private void Unregister(Guid id)
    {
        lock (_gate)
        {
            // Frees only the path; the committed receiver is not disposed here.
            if (_receivers.Remove(id, out var r)) _targetPaths.Remove(r.TargetPath);
        }
    }

    /// <summary>Fault while receiving: report to whichever side owns the
    /// request — a local push's caller, otherwise a remote offer's peer.</summary>
    private void FailReceiver(Guid id, string code, string message = "")
    {
        FileReceiver? receiver;
        bool local;
        lock (_gate)
        {
            // Removes the receiver and releases its path, then disposes it outside the lock before
            // reporting.
            if (_receivers.Remove(id, out receiver)) _targetPaths.Remove(receiver.TargetPath);
        }
        receiver?.Dispose();
        lock (_gate) local = _local.ContainsKey(id);
        if (local) FinishLocal(id, FileErrorObject(id, code, message));
        else SendFileError(id, code, message);
    }

    private void Cancel(Guid id)
    {
        IRemoteDataStream? sending;
        EarlyStream? early;
        FileReceiver? receiver;
        lock (_gate)
        {
            // Safe to call repeatedly: entries are removed under _gate, and streams are aborted
            // outside it. _local is not touched, so callers pair this with FinishLocal when
            // needed.
            _claimedStreams.Remove(id);
            _sending.Remove(id, out sending);
            _early.Remove(id, out early);
            if (_receivers.Remove(id, out receiver)) _targetPaths.Remove(receiver.TargetPath);
        }
        if (sending is not null) { sending.Abort((long)RtdsErrorCode.Cancelled); _ = sending.DisposeAsync(); }
        if (early is not null)
        {
            early.Ttl.Dispose();
            early.Stream.Abort((long)RtdsErrorCode.Cancelled);
            _ = early.Stream.DisposeAsync();
        }
        receiver?.Dispose();   // deletes its temporary file
    }

    private void ArmTimeout(LocalTransfer transfer)
    {
        var cts = new CancellationTokenSource(transfer.TimeoutMs);
        transfer.Timeout = cts;
        // After TimeoutMs the callback cancels the peer and settles the caller with
        // stream_timeout. It does nothing if the copy already finished, since FinishLocal disposes
        // this source first.
        cts.Token.Register(() =>
        {
            bool pending;
            lock (_gate) pending = _local.ContainsKey(transfer.Id);
            if (!pending) return;
            _transport.SendControl(new JsonObject
            {
                ["type"] = "file_cancel", ["request_id"] = RelayUuid.ToRelayString(transfer.Id),
            });
            Cancel(transfer.Id);
            FinishLocal(transfer.Id, FileErrorObject(transfer.Id, "stream_timeout", $"no terminal state within {transfer.TimeoutMs} ms"));
        });
    }

    private void FinishLocal(Guid id, JsonObject terminal)
    {
        LocalTransfer transfer;
        lock (_gate)
        {
            // Only the first call per id gets past this point; later calls do nothing.
            if (!_local.Remove(id, out transfer!)) return;
        }
        try { transfer.Timeout?.Dispose(); } catch { }
        transfer.Source?.Dispose();
        // The ended activity uses the code when present, otherwise the message type, for example
        // "file_complete".
        EmitEnd(id, JsonField.String(terminal, "code") ?? JsonField.String(terminal, "type") ?? "");
        transfer.Completion.TrySetResult(terminal);
    }

    public void ConnectionLost()
    {
        // Durable command identities survive the relay session. Every
        // transfer-owned stream/path is unwound before a replay continues.
        _authorization.ConnectionLost();
        List<Guid> pending;
        lock (_gate)
            pending = _receivers.Keys.Concat(_sending.Keys).Concat(_early.Keys).Concat(_local.Keys).Distinct().ToList();
        foreach (var id in pending)
        {
            Cancel(id);
            FinishLocal(id, FileErrorObject(id, "connection_lost", "relay connection closed"));
        }
    }

    // ---------------- helpers ----------------

    /// <summary>Required decoded byte count (not base64 length).</summary>
    private static ulong RequiredSize(JsonObject message)
    {
        // A missing size gives invalid_request, and a size above MaxFileSize gives too_large.
        var size = JsonField.UInt64(message, "size")
            ?? throw new FileFailure("invalid_request", "size is required");
        if (size > EndpointPolicy.MaxFileSize) throw new FileFailure("too_large", "");
        return size;
    }

    private void SendFileError(Guid id, string code, string message = "")
    {
        _transport.SendControl(FileErrorObject(id, code, message));
        EmitEnd(id, code);
    }

    private static JsonObject FileErrorObject(Guid id, string code, string message = "")
    {
        var obj = new JsonObject
        {
            ["type"] = "file_error", ["request_id"] = RelayUuid.ToRelayString(id), ["code"] = code,
        };
        // The message field is omitted when it is null or empty.
        if (!string.IsNullOrEmpty(message)) obj["message"] = message;
        return obj;
    }
}
