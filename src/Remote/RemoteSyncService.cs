/*
 * Runs directory-tree sync over a relay control channel in two roles. As the target, it answers
 * sync_start by checking the request, obtaining consent and walking its root into a streamed
 * manifest, then applies sync_mkdir and sync_delete chunks and replies sync_complete on
 * sync_finish. As the driver, SyncAsync sends sync_start, walks its own root, awaits the remote
 * manifest, plans the work and moves files through the file service. Handle queues each incoming
 * message behind earlier work for the same request_id, so one session's messages run in arrival
 * order. Target sessions live in _targets and driving sessions in _locals, both guarded by _gate;
 * ConnectionLost ends them all.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;

namespace RelayTerm.Remote;

// The tree-sync target side, and — because `sync` is the opposite of
// `copy` — the local side that drives a remote target as well. Manifests
// stream in sequence, files move through the file service, and the target
// answers with sync_complete. Deletes travel as explicit relative paths,
// capped per message and validated against the manifest this same session
// sent.
public sealed class RemoteSyncService
{
    /// <summary>
    /// Message types Handle claims; any other type makes it return false so the caller can route
    /// the message elsewhere. Ordinal comparison means the type must match exactly, including case.
    /// </summary>
    private static readonly HashSet<string> HandledTypes = new(StringComparer.Ordinal)
    {
        "sync_start", "sync_manifest", "sync_mkdir", "sync_delete", "sync_finish",
        "sync_complete", "sync_error", "sync_cancel"
    };

    /// <summary>
    /// Upper bound on file copies one SyncAsync call runs at once, enforced by a semaphore created
    /// per call.
    /// </summary>
    private const int MaxConcurrentTransfers = 4;
    /// <summary>
    /// Cap on target sessions registered in _targets; checked before consent and again inside the
    /// commit step.
    /// </summary>
    private const int MaxSessions = 2;

    private readonly IRemoteTransport _transport;
    private readonly RemoteFileService _files;
    private readonly EndpointConsent _consent;
    /// <summary>
    /// Guards _targets, _locals and the driving side's transfer counters; the mkdir list and the
    /// chains have their own locks.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<Guid, TargetSession> _targets = new();
    private readonly Dictionary<Guid, LocalSession> _locals = new();
    /// <summary>
    /// Tracks each target request from sync_start until it ends, so messages for ended or cancelled
    /// requests are dropped.
    /// </summary>
    private readonly PendingTargetRequests _authorization = new();
    private readonly object _mkdirGate = new();
    /// <summary>
    /// Tasks of sync_mkdir chunks still queued or running; completed ones are pruned on every
    /// register and query.
    /// </summary>
    private readonly List<Task> _pendingMkdirs = new();
    /// <summary>
    /// Tail task of each request's work chain; EnqueueForRequest appends to it and a cleanup
    /// continuation removes it.
    /// </summary>
    private readonly Dictionary<Guid, Task> _chains = new();
    private readonly EndpointWorkBudget _receiveBudget = new();

    public RemoteSyncService(IRemoteTransport transport, RemoteFileService files,
        EndpointConsent? consent = null)
    {
        _consent = consent ?? new EndpointConsent();
        _transport = transport;
        _files = files;
        // A file copy waits for the still-running directory creations.
        _files.DirectoryBarrier = PendingDirectoryWork;
    }

    // Register a directory-creation chunk so that file copies can wait for
    // it to finish.
    private TaskCompletionSource RegisterPendingMkdir()
    {
        // RunContinuationsAsynchronously keeps copies waiting on the barrier from running inline
        // on the thread that completes the chunk in DispatchAsync's finally.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_mkdirGate)
        {
            // Pruning here keeps the list from growing across sessions, and a chunk registered in
            // Handle is visible to the barrier before its queued work even starts.
            _pendingMkdirs.RemoveAll(t => t.IsCompleted);
            _pendingMkdirs.Add(completion.Task);
        }
        return completion;
    }

    /// <summary>
    /// Barrier handed to the file service: returns a task that completes once every mkdir chunk
    /// registered so far has finished, or a completed task when none are pending. The array
    /// snapshot is taken under the lock, so chunks registered later do not extend this wait.
    /// </summary>
    private Task PendingDirectoryWork()
    {
        lock (_mkdirGate)
        {
            _pendingMkdirs.RemoveAll(t => t.IsCompleted);
            return _pendingMkdirs.Count == 0 ? Task.CompletedTask : Task.WhenAll(_pendingMkdirs.ToArray());
        }
    }

    public event Action<string>? Log;

    public event Action<TransferActivity>? Activity;

    /// <summary>
    /// Subscriber exceptions are caught and logged so a faulty activity listener cannot abort the
    /// session step or dispatch that emitted it.
    /// </summary>
    private void Emit(TransferActivity activity)
    {
        try
        {
            Activity?.Invoke(activity);
        }
        catch (Exception exception)
        {
            Log?.Invoke($"sync activity sink threw: {exception.Message}");
        }
    }

    /// <summary>
    /// Entry point from the message pump. Returns true for every sync message type, including ones
    /// it drops, and false only for other types. Work is queued rather than run inline, so the pump
    /// does not wait on disk scans or consent.
    /// </summary>
    public bool Handle(JsonObject message)
    {
        var type = JsonField.String(message, "type");
        if (type == null || !HandledTypes.Contains(type)) return false;
        var id = RelayUuid.Parse(message, "request_id");
        // Without a parseable request_id only sync_start gets an error reply, echoing the raw
        // field or an empty string; other messages are dropped since there is no session to
        // address.
        if (id == null)
        {
            if (type == "sync_start")
            {
                _transport.SendControl(new JsonObject
                {
                    ["type"] = "sync_error",
                    ["request_id"] = JsonField.String(message, "request_id") ?? "",
                    ["code"] = "invalid_request"
                });
            }
            return true;
        }
        var requestId = id.Value;
        // The receive budget is reserved synchronously on this pump thread
        // and handed over to the queued work.
        using var budget = _receiveBudget.Reserve(message);
        // Messages for a request that has already ended are dropped before anything is queued.
        if (_authorization.IsEnded(requestId)) return true;
        // A cancel or error that arrives while the request is still pending authorization is
        // absorbed by _authorization and not queued; otherwise it falls through and is dispatched
        // like any other message.
        if ((type is "sync_cancel" or "sync_error") && _authorization.Cancel(requestId, "cancelled")) return true;
        // The request's authorization window, captured at sync_start so
        // consent that completes late cannot widen the accepted request.
        PendingTargetRequests.Request? request = type == "sync_start"
            ? _authorization.Begin(requestId) : null;
        // A null from Begin means no authorization window was opened, and the sync_start is
        // dropped without a reply.
        if (type == "sync_start" && request == null) return true;
        // Registered here, before queuing, so a file copy that consults the barrier in the
        // meantime still waits for this chunk.
        var mkdirDone = type == "sync_mkdir" ? RegisterPendingMkdir() : null;
        // The reservation is handed to queued, which the queued work disposes when dispatch
        // finishes.
        var queued = budget.Transfer();
        EnqueueForRequest(requestId, async () =>
        {
            using (queued)
            await DispatchAsync(message, type, requestId, mkdirDone, request).ConfigureAwait(false);
        });
        return true;
    }

    // One transfer's lifecycle is one ordered sequence: start, manifests,
    // mkdir chunks, deletes, finish.
    private void EnqueueForRequest(Guid id, Func<Task> work)
    {
        lock (_chains)
        {
            var previous = _chains.TryGetValue(id, out var existing) ? existing : Task.CompletedTask;
            var next = previous.ContinueWith(_ => work(), TaskScheduler.Default).Unwrap();
            // The entry is removed only while it still belongs to this
            // continuation, under the same lock.
            _chains[id] = next;
            // Example: if A is the tail and B is enqueued before A finishes, _chains holds B, so
            // A's cleanup leaves the entry alone and B's cleanup removes it later.
            next.ContinueWith(completed =>
            {
                lock (_chains)
                {
                    if (_chains.TryGetValue(id, out var current) && ReferenceEquals(current, next))
                        _chains.Remove(id);
                }
            }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Routes a queued message to its handler and turns failures into a sync_error reply: a
    /// SyncFailure keeps its code and detail, and any other exception is logged and sent as
    /// io_error. The finally releases the mkdir barrier entry and the authorization request even
    /// when the message was dropped early.
    /// </summary>
    private async Task DispatchAsync(JsonObject message, string type, Guid id,
        TaskCompletionSource? mkdirDone = null, PendingTargetRequests.Request? request = null)
    {
        try
        {
            // Checked again because the request may have ended while this message waited in its
            // chain; sync_start is exempt since its own authorization window covers that.
            if (type != "sync_start" && _authorization.IsEnded(id)) return;
            switch (type)
            {
                case "sync_start":
                    await HandleStartAsync(message, id, request!).ConfigureAwait(false);
                    break;
                case "sync_mkdir":
                    HandleMkdir(message, id);
                    break;
                case "sync_delete":
                    HandleDelete(message, id);
                    break;
                case "sync_finish":
                    HandleFinish(id);
                    break;
                case "sync_cancel":
                    HandleCancel(id);
                    break;
                case "sync_manifest":
                    HandleManifestChunk(message, id);
                    break;
                // Replies to a sync this side is driving; they settle that local session's
                // terminal result.
                case "sync_complete":
                case "sync_error":
                    FinishLocal(id, message);
                    break;
            }
        }
        catch (SyncFailure failure)
        {
            SendSyncError(id, failure.Code, failure.Detail);
        }
        catch (Exception exception)
        {
            Log?.Invoke($"sync dispatch {type} {RelayUuid.ToRelayString(id)}: {exception.Message}");
            SendSyncError(id, "io_error", exception.Message);
        }
        finally
        {
            mkdirDone?.TrySetResult();
            request?.Dispose();
        }
    }

    /// <summary>
    /// Target-side start: validates the fields, resolves the root within an allowed root, asks for
    /// consent, then registers a TargetSession, walks the tree and streams the manifest. A refusal
    /// removes any registered session, reports a Refused activity only if no Started activity went
    /// out, and answers with sync_error.
    /// </summary>
    private async Task HandleStartAsync(JsonObject message, Guid id, PendingTargetRequests.Request request)
    {
        string? root = null;
        SafePath.PathStyle style = SafePath.PathStyle.Posix;
        TargetSession? session = null;
        bool started = false;
        var wantsDelete = false;
        var direction = JsonField.String(message, "direction");
        List<SyncEntry> entries;
        List<SyncSkip> skipped;
        try
        {
            request.Check();
            if (direction is not ("push" or "pull"))
                throw new SyncFailure("invalid_request", "direction must be push or pull");
            // timeout_ms defaults to 300000 when absent, but a present value that is not an
            // integer is refused rather than defaulted.
            var timeout = JsonField.Integer(message, "timeout_ms");
            if (message.ContainsKey("timeout_ms") && timeout == null)
                throw new SyncFailure("invalid_request", "timeout_ms must be an integer");
            var timeoutMs = timeout ?? 300000;
            if (timeoutMs is < 1 or > 3600000)
                throw new SyncFailure("invalid_request", "timeout_ms must be 1..3600000");
            request.Arm(timeoutMs);
            // A flag that is present must be a real JSON boolean; an absent flag is accepted.
            foreach (var flag in new[] { "delete", "checksum", "dry_run" })
                if (message.ContainsKey(flag) && JsonField.Boolean(message, flag) == null)
                    throw new SyncFailure("invalid_request", $"{flag} must be boolean");
            wantsDelete = JsonField.Bool(message, "delete");
            if (wantsDelete && !EndpointPolicy.AllowSyncDelete)
                throw new SyncFailure("unsupported", "sync delete is disabled by policy");
            var checksum = JsonField.Bool(message, "checksum");
            // A null from StringArray while the key is present means a malformed value; an absent
            // exclude passes null on to SyncExclude.Parse.
            var patterns = JsonField.StringArray(message, "exclude");
            if (patterns == null && message.ContainsKey("exclude"))
                throw new SyncFailure("invalid_request", "exclude must be a string array");
            var exclude = SyncExclude.Parse(patterns);
            var path = JsonField.String(message, "path")
                ?? throw new SyncFailure("invalid_request", "path is required");
            // The style detected from the request path is stored on the session, so every later
            // relative join for it uses the same separator rules.
            style = SafePath.DetectStyle(path);
            try { root = SafePath.Normalize(path, style); }
            catch (RemoteProtocolException exception) { throw new SyncFailure("invalid_request", exception.Message); }
            // A root under no allowed root is refused before any consent prompt is shown.
            if (SafePath.ContainingRoot(root, EndpointPolicy.AllowedRoots, style) == null)
                throw new SyncFailure("path_outside_root", "path is outside every allowed root");
            var parent = Path.GetDirectoryName(root);
            // A missing root is accepted only for push and only when its parent exists, because
            // push creates the root later in the commit step; pull needs an existing tree to send.
            if (!Directory.Exists(root) && (direction != "push" || parent == null || !Directory.Exists(parent)))
                throw new SyncFailure("not_a_directory", "path does not exist");
            LocalFile.RejectReparsePointsAlongPath(root);
            // This early duplicate and capacity check refuses before prompting; the commit step
            // repeats the capacity check because other sessions may register while consent is
            // pending.
            lock (_gate)
            {
                if (_targets.ContainsKey(id)) throw new SyncFailure("busy", "duplicate active session");
                if (_targets.Count >= MaxSessions)
                    throw new SyncFailure("busy", "too many concurrent sync sessions");
            }
            // The prompt names the direction and root and adds a line when deletion is requested;
            // request.Token is passed so a cancel can end the wait.
            var consent = await _consent.EnsureTrustedAsync(JsonField.String(message, "source_id"),
                $"目录同步 {direction}：{root}" + (wantsDelete ? "\n请求删除多余文件" : ""), request.Token).ConfigureAwait(false);
            // Checked again after the await, since the request may have been cancelled or timed
            // out while consent was pending.
            request.Check();
            // Each endpoint holds its own trust, so an unset or garbled
            // source identity must fail closed, never open.
            if (!consent.Trusted)
                throw new SyncFailure("permission_denied",
                    string.IsNullOrEmpty(consent.Error) ? "source is not trusted" : consent.Error);
            // Commit re-checks the window and registers the session in one
            // step, so a cancel cannot interleave with it.
            request.Commit(() =>
            {
                // Host state — root containment, the delete policy toggle,
                // reparse scanning, registry capacity — is re-read here, once
                // consent has been given.
                if (SafePath.ContainingRoot(root, EndpointPolicy.AllowedRoots, style) == null)
                    throw new SyncFailure("path_outside_root", "");
                if (wantsDelete && !EndpointPolicy.AllowSyncDelete)
                    throw new SyncFailure("unsupported", "sync delete is disabled by policy");
                LocalFile.RejectReparsePointsAlongPath(root);
                lock (_gate)
                {
                    if (_targets.Count >= MaxSessions)
                        throw new SyncFailure("busy", "too many concurrent sync sessions");
                    // For push the root is created here, after consent and under the lock, so a
                    // refused or cancelled request leaves no directory behind.
                    if (!Directory.Exists(root)) Directory.CreateDirectory(root);
                    session = new TargetSession
                    {
                        Id = id,
                        Root = root!,
                        Style = style,
                        AllowDelete = wantsDelete
                    };
                    _targets[id] = session;
                    Emit(new TransferActivity(id, TransferPhase.Started, TransferOrigin.Remote, "sync",
                        direction!, root!, "", 0, 0, 0, 0, ""));
                    // started records that a Started activity went out, so a later failure in the
                    // walk does not also report Refused.
                    started = true;
                }
            });
            // The walk runs after commit and outside _gate; its entries become both the manifest
            // and the set of paths deletes may name.
            var walk = DirectoryWalker.Walk(root!, exclude, checksum);
            entries = walk.Entries;
            skipped = walk.Skipped;
        }
        catch (OperationCanceledException)
        {
            // A cancel won while authorization was still in flight.
            SendSyncError(id, request.ErrorCode, "");
            return;
        }
        catch (SyncFailure failure)
        {
            // The session is already registered if the walk failed after commit, so it is removed
            // before replying.
            lock (_gate) _targets.Remove(id);
            if (!started) EmitRefusedSync(message, id, failure.Code);
            SendSyncError(id, failure.Code, failure.Detail);
            return;
        }
        catch (FileFailure refused)
        {
            lock (_gate) _targets.Remove(id);
            // Only a FileFailure coded path_outside_root keeps its code; every other file failure
            // is reported as io_error.
            var code = refused.Code == "path_outside_root" ? "path_outside_root" : "io_error";
            if (!started) EmitRefusedSync(message, id, code);
            SendSyncError(id, code, refused.Detail);
            return;
        }
        // Paths sent in the manifest are the only ones sync_delete may name.
        foreach (var entry in entries)
            session!.ManifestPaths.Add(entry.Path);
        // EntriesScanned is echoed in sync_complete. Later messages for this id wait in its chain
        // until this method returns, so ManifestPaths is complete before any sync_delete is
        // handled.
        session!.EntriesScanned = entries.Count;
        await SendManifestAsync(id, entries, skipped).ConfigureAwait(false);
    }

    private void EmitRefusedSync(JsonObject message, Guid id, string code)
    {
        Emit(new TransferActivity(id, TransferPhase.Refused, TransferOrigin.Remote, "sync",
            JsonField.String(message, "direction") ?? "", JsonField.String(message, "path") ?? "", "", 0, 0, 0, 0,
            code));
    }

    /// <summary>
    /// The do-while sends at least one chunk, so an empty tree still yields one final chunk with
    /// seq 0 and no entries. Example: 1100 entries go out as seq 0 with 512, seq 1 with 512 and seq
    /// 2 with 76 marked final.
    /// </summary>
    private Task SendManifestAsync(Guid id, List<SyncEntry> entries, List<SyncSkip> skipped)
    {
        // Manifests go out in chunks of at most 512 entries.
        var seq = 0;
        var offset = 0;
        do
        {
            var take = Math.Min(512, entries.Count - offset);
            var chunk = new JsonArray();
            for (var i = 0; i < take; i++) chunk.Add(entries[offset + i].ToJson());
            offset += take;
            var final = offset >= entries.Count;
            var manifest = new JsonObject
            {
                ["type"] = "sync_manifest",
                ["request_id"] = RelayUuid.ToRelayString(id),
                ["seq"] = seq++,
                ["final"] = final,
                ["entries"] = chunk
            };
            if (final && skipped.Count > 0)
            {
                // A sample of the first 512 skipped entries rides on the final chunk.
                var sample = new JsonArray();
                foreach (var miss in skipped.Take(512)) sample.Add(miss.ToJson());
                manifest["skipped"] = sample;
            }
            // Stop sending as soon as the session is cancelled or gone.
            lock (_gate)
            {
                // Checked under _gate before every chunk, so a session removed or marked cancelled
                // meanwhile stops the stream part-way without any further reply.
                if (!_targets.TryGetValue(id, out var current) || current.Cancelled) return Task.CompletedTask;
            }
            _transport.SendControl(manifest);
        } while (offset < entries.Count);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Creates one sync_mkdir chunk's directories under the session root; a session that is gone or
    /// cancelled makes the chunk a no-op. Entries run in order and the first bad one throws, so
    /// directories created earlier in the chunk remain.
    /// </summary>
    private void HandleMkdir(JsonObject message, Guid id)
    {
        var session = LiveTarget(id);
        if (session == null) return;
        var dirs = JsonField.Array(message, "dirs") ?? throw new SyncFailure("invalid_request", "dirs must be an array");
        // At most 512 entries per chunk, matching the sender's chunk size.
        if (dirs.Count > 512) throw new SyncFailure("invalid_request", "more than 512 dirs in one chunk");
        foreach (var node in dirs)
        {
            if (node is not JsonObject item) throw new SyncFailure("invalid_request", "dirs entry is not an object");
            var path = JsonField.String(item, "path") ?? throw new SyncFailure("invalid_request", "dirs entry has no path");
            SyncEntry.ValidateRelativePath(path);
            string full;
            try { full = SafePath.JoinRelative(session.Root, path, session.Style); }
            catch (RemoteProtocolException exception) { throw new SyncFailure("invalid_request", exception.Message); }
            // A file at the path is a type conflict and fails the chunk rather than being
            // replaced.
            if (File.Exists(full)) throw new SyncFailure("io_error", $"'{path}' exists and is not a directory");
            if (Directory.Exists(full))
            {
                // An existing directory may lie behind a reparse point.
                LocalFile.RejectReparsePointsAlongPath(full);
                continue;  // already exists
            }
            // A FileFailure from the reparse scan becomes path_outside_root; any other exception,
            // such as one from CreateDirectory, becomes io_error.
            try
            {
                // A reparse parent would let CreateDirectory traverse out of
                // the root, so scan there first.
                var parent = Path.GetDirectoryName(full);
                if (parent != null) LocalFile.RejectReparsePointsAlongPath(parent);
                Directory.CreateDirectory(full);
                // Created directories join ManifestPaths, so a later sync_delete in the same
                // session may remove them even though the sent manifest did not list them.
                session.ManifestPaths.Add(path);
            }
            catch (FileFailure exception) { throw new SyncFailure("path_outside_root", exception.Detail); }
            catch (Exception exception) { throw new SyncFailure("io_error", exception.Message); }
        }
    }

    /// <summary>
    /// Deletes one chunk of relative paths in two passes: every path is validated first, then
    /// deletions run in list order. A path qualifies only if this session sent it in its manifest
    /// or created it via mkdir, it resolves under the root and an allowed root, it is not a link,
    /// and, for a directory, its children are all listed earlier in the chunk.
    /// </summary>
    private void HandleDelete(JsonObject message, Guid id)
    {
        var session = LiveTarget(id);
        if (session == null) return;
        // The policy flag is re-checked at delete time like every other
        // write-bearing sync op.
        if (!session.AllowDelete || !EndpointPolicy.AllowSyncDelete)
            throw new SyncFailure("unsupported", "sync delete was not requested or is disabled");
        var paths = JsonField.StringArray(message, "paths") ?? throw new SyncFailure("invalid_request",
            "paths must be a string array");
        // Same 512-per-chunk cap as mkdir chunks and the sender's delete chunks.
        if (paths.Count > 512) throw new SyncFailure("invalid_request", "more than 512 paths in one chunk");
        // Validate everything first: a refused chunk deletes nothing.
        var dirsInChunk = new HashSet<string>(StringComparer.Ordinal);
        var targets = new List<(string Relative, string Full, bool IsDir)>(paths.Count);
        foreach (var relative in paths)
        {
            try { SyncEntry.ValidateRelativePath(relative); }
            catch (SyncFailure)
            { throw new SyncFailure("delete_refused", $"'{relative}' is not a valid relative path"); }
            if (!session.ManifestPaths.Contains(relative))
                throw new SyncFailure("delete_refused", $"'{relative}' was not in the manifest we sent");
            string full;
            try { full = SafePath.JoinRelative(session.Root, relative, session.Style); }
            catch (RemoteProtocolException) { throw new SyncFailure("delete_refused", $"'{relative}' escapes the root"); }
            if (SafePath.ContainingRoot(full, EndpointPolicy.AllowedRoots, session.Style) == null)
                throw new SyncFailure("delete_refused", $"'{relative}' is outside every allowed root");
            var isDir = Directory.Exists(full);
            // A path already missing is skipped rather than refused, so repeating a delete chunk
            // succeeds.
            if (!isDir && !File.Exists(full)) continue;  // already gone
            FileAttributes attributes;
            try { attributes = File.GetAttributes(full); }
            catch (Exception exception) { throw new SyncFailure("delete_refused", exception.Message); }
            // Links are refused rather than followed, for files and directories alike.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new SyncFailure("delete_refused", $"'{relative}' is a symlink or reparse point");
            if (isDir)
            {
                // Every child still on disk must have been listed earlier in this chunk. Example:
                // the chunk ['a/x', 'a'] accepts 'a' when 'x' is its only child, but ['a', 'a/x']
                // refuses 'a'.
                foreach (var child in Directory.EnumerateFileSystemEntries(full))
                    if (!dirsInChunk.Contains($"{relative}/{Path.GetFileName(child)}"))
                        throw new SyncFailure("delete_refused", $"'{relative}' is a non-empty directory");
            }
            dirsInChunk.Add(relative);
            targets.Add((relative, full, isDir));
        }
        var deleted = 0;
        // Deleting in chunk order removes the listed children before their parent, which the
        // validation above required.
        foreach (var (relative, full, isDir) in targets)
        {
            try
            {
                // Directory.Delete(path, false) removes only an empty one.
                if (isDir) Directory.Delete(full, false);
                else File.Delete(full);
                deleted++;
            }
            catch (Exception exception)
            {
                // The count so far is still recorded and reported before the error, since those
                // deletions are already on disk.
                session.FilesDeleted += deleted;
                EmitDeleted(session);
                throw new SyncFailure("io_error", $"deleted {deleted} of {targets.Count}, then '{relative}' failed: {exception.Message}");
            }
        }
        session.FilesDeleted += deleted;
        EmitDeleted(session);
    }

    /// <summary>
    /// Progress activity carrying the session's cumulative delete count.
    /// </summary>
    private void EmitDeleted(TargetSession session)
    {
        Emit(new TransferActivity(session.Id, TransferPhase.Progress, TransferOrigin.Remote, "sync",
            "", "", "", 0, 0, 0, 0, "", session.FilesDeleted));
    }

    /// <summary>
    /// Removing the session under _gate means finish takes effect once: a repeated sync_finish, or
    /// one after cancel, finds nothing and sends no reply.
    /// </summary>
    private void HandleFinish(Guid id)
    {
        TargetSession? session;
        lock (_gate) _targets.Remove(id, out session);
        if (session == null) return;
        _transport.SendControl(new JsonObject
        {
            ["type"] = "sync_complete",
            ["request_id"] = RelayUuid.ToRelayString(id),
            ["entries_scanned"] = session.EntriesScanned,
            ["files_deleted"] = session.FilesDeleted
        });
        Emit(new TransferActivity(id, TransferPhase.Ended, TransferOrigin.Local, "file", "", "", "", 0, 0, 0, 0, "sync_complete"));
    }

    /// <summary>
    /// Removes the session, flags it cancelled and confirms with a sync_error coded cancelled; an
    /// unknown or already finished id gets no reply.
    /// </summary>
    private void HandleCancel(Guid id)
    {
        TargetSession? session;
        lock (_gate)
        {
            if (!_targets.Remove(id, out session)) return;
        }
        session.Cancelled = true;
        // A delete already on disk stays; repeating the sync converges.
        SendSyncError(id, "cancelled", "");
    }

    /// <summary>
    /// Returns the session only while it is registered and not cancelled; callers treat null as a
    /// silent no-op.
    /// </summary>
    private TargetSession? LiveTarget(Guid id)
    {
        lock (_gate)
        {
            return _targets.TryGetValue(id, out var session) && !session.Cancelled ? session : null;
        }
    }

    // --- local side (sync is the opposite of copy) ---

    public async Task<SyncResult> SyncAsync(string targetId, string direction, string remotePath, string localPath,
        IEnumerable<string>? exclude = null, bool delete = false, bool checksum = false, bool dryRun = false,
        int timeoutMs = 300000, Action<SyncProgress>? progress = null, CancellationToken ct = default)
    {
        // Drives a sync against a remote target. It validates the call, sends sync_start, walks
        // the local root while the target walks its own and waits for the remote manifest. It then
        // plans the work, creates directories, copies up to four files at a time, deletes extras
        // when asked, and sends sync_finish, returning the target's terminal message. push makes
        // the local tree the source; pull makes the remote the source.
        var id = RelayUuid.New();
        var clock = Stopwatch.StartNew();

        // Builds a result for errors found before any session exists: nothing is sent to the
        // target and every counter is zero.
        SyncResult Fail(string code, string detail = "")
        {
            var error = new JsonObject
            {
                ["type"] = "sync_error",
                ["request_id"] = RelayUuid.ToRelayString(id),
                ["code"] = code
            };
            if (detail.Length > 0) error["message"] = detail;
            return new SyncResult(error, 0, 0, 0, 0, 0, clock.ElapsedMilliseconds);
        }

        LocalSession? session = null;
        if (direction is not ("push" or "pull"))
            return Fail("invalid_request", "direction must be push or pull");
        if (string.IsNullOrEmpty(targetId))
            return Fail("invalid_request", "target_id is required");
        if (timeoutMs is < 1 or > 3600000)
            return Fail("invalid_request", "timeout_ms must be 1..3600000");
        // These checks come before any message is sent, so an invalid call never reaches the
        // target.
        if (!_transport.IsConnected) return Fail("connection_lost", "relay connection is not available");
        var patterns = (exclude ?? []).ToList();
        SyncExclude compiled;
        try { compiled = SyncExclude.Parse(patterns); }
        catch (SyncFailure failure) { return Fail(failure.Code, failure.Detail); }
        var remoteStyle = SafePath.DetectStyle(remotePath);
        string remoteRoot;
        string localRoot;
        try
        {
            remoteRoot = SafePath.Normalize(remotePath, remoteStyle);
            localRoot = SafePath.Normalize(localPath);
        }
        catch (RemoteProtocolException exception)
        {
            return Fail("invalid_request", exception.Message);
        }
        // For pull the local root receives files and is created if missing; push requires it to
        // exist already.
        if (direction == "pull" && !Directory.Exists(localRoot))
        {
            try { Directory.CreateDirectory(localRoot); }
            catch (Exception exception) { return Fail("io_error", exception.Message); }
        }
        if (!Directory.Exists(localRoot))
            return Fail("not_a_directory", $"local root '{localRoot}' does not exist");
        session = new LocalSession
        {
            Id = id,
            Terminal = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously)
        };
        // Registered before sync_start goes out so the first manifest chunk finds the session in
        // HandleManifestChunk.
        lock (_gate) _locals[id] = session;
        // The timeout spans the whole sync, not just the manifest wait: when it fires the target
        // is told to cancel, a pending manifest wait fails with timeout and the terminal result
        // becomes a timeout error.
        var timeout = new CancellationTokenSource(timeoutMs);
        session.Timeout = timeout;
        timeout.Token.Register(() =>
        {
            _transport.SendControl(new JsonObject
            {
                ["type"] = "sync_cancel",
                ["request_id"] = RelayUuid.ToRelayString(id)
            });
            session.Manifest.TrySetException(new SyncFailure("timeout", $"no manifest within {timeoutMs} ms"));
            FinishLocal(id, new JsonObject { ["type"] = "sync_error", ["request_id"] = RelayUuid.ToRelayString(id), ["code"] = "timeout" });
        });
        // A caller's cancel tells the target and ends the local session.
        using var registration = ct.CanBeCanceled ? ct.Register(() =>
        {
            _transport.SendControl(new JsonObject
            {
                ["type"] = "sync_cancel",
                ["request_id"] = RelayUuid.ToRelayString(id)
            });
            session.Manifest.TrySetException(new SyncFailure("cancelled", "cancelled by caller"));
            FinishLocal(id, new JsonObject { ["type"] = "sync_error", ["request_id"] = RelayUuid.ToRelayString(id), ["code"] = "cancelled" });
        }) : default;
        // Cancels the local walk and every copy on either the caller's token or the timeout.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        var filesSent = 0;
        var filesSkipped = 0;
        var filesFailed = 0;
        var filesDeleted = 0;
        ulong bytesSent = 0;

        SyncResult Finish(JsonObject terminal) =>
            new SyncResult(terminal, filesSent, filesSkipped, filesFailed, filesDeleted, bytesSent, clock.ElapsedMilliseconds);

        Emit(new TransferActivity(id, TransferPhase.Started, TransferOrigin.Local, "sync", direction,
            remoteRoot, localRoot, 0, 0, 0, 0, ""));
        List<SyncEntry> remote;
        try
        {
            // Progress phases are reported in the order manifest, transfer, delete, finish.
            progress?.Invoke(new SyncProgress("manifest", 0, 0, 0, 0, ""));
            var start = new JsonObject
            {
                ["type"] = "sync_start",
                ["request_id"] = RelayUuid.ToRelayString(id),
                ["target_id"] = targetId,
                ["direction"] = direction,
                ["path"] = remoteRoot,
                ["delete"] = delete,
                ["checksum"] = checksum,
                ["timeout_ms"] = timeoutMs
            };
            // exclude is included only when patterns were given, so the target sees it absent
            // rather than empty.
            if (patterns.Count > 0)
                start["exclude"] = new JsonArray(patterns.Select(p => (JsonNode?)JsonValue.Create(p)).ToArray());
            // The local walk starts after sync_start is sent, so both sides scan their trees at
            // the same time.
            _transport.SendControl(start);
            SyncManifest localManifest;
            try { localManifest = DirectoryWalker.Walk(localRoot, compiled, checksum, linked.Token); }
            catch (SyncFailure failure)
            {
                // A local walk failure cancels the remote side before returning.
                return Finish(CancelAndFail(id, failure.Code, failure.Detail));
            }
            // Completes when the final manifest chunk arrives, or faults on a protocol error,
            // timeout, cancel or any terminal message routed through FinishLocal.
            try { remote = await session.Manifest.Task.ConfigureAwait(false); }
            catch (SyncFailure failure)
            {
                var error = new JsonObject
                {
                    ["type"] = "sync_error",
                    ["request_id"] = RelayUuid.ToRelayString(id),
                    ["code"] = failure.Code
                };
                if (failure.Detail.Length > 0) error["message"] = failure.Detail;
                FinishLocal(id, error);
                return Finish(error);
            }
            // Example: 10 source files with 3 planned transfers and 1 type conflict give
            // filesSkipped 6 and filesFailed 1.
            var source = direction == "push" ? localManifest.Entries : remote;
            var target = direction == "push" ? remote : localManifest.Entries;
            var plan = SyncCompare.Build(source, target, checksum, delete);
            // Files on the source that need no transfer and are no type
            // conflict count as skipped.
            filesSkipped = source.Count(e => !e.IsDirectory) - plan.Transfers.Count - plan.TypeConflicts.Count;
            // Type conflicts are failures, not skips.
            filesFailed = plan.TypeConflicts.Count;
            // Sums only planned transfers, so transferred bytes reach this total when every copy
            // succeeds.
            var bytesTotal = plan.Transfers.Aggregate(0UL, (sum, e) => sum + e.Size);
            // A dry run stops after planning: the target is told to cancel and a locally built
            // sync_complete with planned counts is returned, so nothing is created, copied or
            // deleted.
            if (dryRun)
            {
                _transport.SendControl(new JsonObject
                {
                    ["type"] = "sync_cancel",
                    ["request_id"] = RelayUuid.ToRelayString(id)
                });
                var dry = new JsonObject
                {
                    ["type"] = "sync_complete",
                    ["request_id"] = RelayUuid.ToRelayString(id),
                    ["dry_run"] = true,
                    ["entries_scanned"] = source.Count,
                    ["files_deleted"] = 0,
                    ["planned_dirs"] = plan.Directories.Count,
                    ["planned_transfers"] = plan.Transfers.Count,
                    ["planned_deletions"] = plan.Deletions.Count
                };
                FinishLocal(id, dry);
                return Finish(dry);
            }
            // Directories are handled before any copy starts; on push the target registers each
            // mkdir chunk with the barrier its file service waits on before copying.
            if (direction == "push") SendMkdirChunks(id, plan.Directories);
            else CreateLocalDirectories(localRoot, plan.Directories);
            progress?.Invoke(new SyncProgress("transfer", plan.Transfers.Count, 0, bytesTotal, 0, ""));
            // Every planned transfer is started at once and waits on this semaphore, so at most
            // MaxConcurrentTransfers copies run together.
            var gate = new SemaphoreSlim(MaxConcurrentTransfers);
            ulong transferred = 0;
            var done = 0;
            async Task TransferOne(SyncEntry entry)
            {
                await gate.WaitAsync(linked.Token).ConfigureAwait(false);
                try
                {
                    var remotePath = SafePath.JoinRelative(remoteRoot, entry.Path, remoteStyle);
                    var localPath = SafePath.JoinRelative(localRoot, entry.Path);
                    // Each copy gets the whole sync timeout as its own limit and stops on the
                    // linked token.
                    var result = await _files.CopyAsync(targetId,
                        direction,
                        remotePath,
                        localPath,
                        true, timeoutMs, null, linked.Token).ConfigureAwait(false);
                    // Any reply other than file_complete counts as a failed file, which later
                    // blocks deletions.
                    var ok = JsonField.String(result, "type") == "file_complete";
                    // Transfers finish concurrently, so the counters change, and are read, only
                    // under _gate.
                    int doneNow;
                    ulong transferredNow;
                    lock (_gate)
                    {
                        if (ok) { filesSent++; transferred += entry.Size; }
                        else filesFailed++;
                        doneNow = ++done;
                        transferredNow = transferred;
                    }
                    progress?.Invoke(new SyncProgress("transfer", plan.Transfers.Count, doneNow, bytesTotal, transferredNow, entry.Path));
                    Emit(new TransferActivity(id, TransferPhase.Progress, TransferOrigin.Local, "file", "", "", "", transferredNow, bytesTotal, doneNow, plan.Transfers.Count, ""));
                }
                finally
                {
                    gate.Release();
                }
            }
            await Task.WhenAll(plan.Transfers.Select(TransferOne)).ConfigureAwait(false);
            bytesSent = transferred;
            Emit(new TransferActivity(id, TransferPhase.Progress, TransferOrigin.Local, "file", "", "", "", transferred, bytesTotal, done, plan.Transfers.Count, ""));
            // Deletions run only when no copy failed and no type conflict occurred, so a partial
            // transfer never leads to removing files.
            if (delete && filesFailed == 0 && plan.Deletions.Count > 0)
            {
                progress?.Invoke(new SyncProgress("delete", plan.Transfers.Count, done, bytesTotal, transferred, ""));
                if (direction == "push") SendDeleteChunks(id, plan.Deletions);
                else filesDeleted = DeleteLocal(localRoot, plan.Deletions);
            }
            progress?.Invoke(new SyncProgress("finish", plan.Transfers.Count, done, bytesTotal, transferred, ""));
            _transport.SendControl(new JsonObject { ["type"] = "sync_finish", ["request_id"] = RelayUuid.ToRelayString(id) });
            // Set by the target's sync_complete or sync_error through FinishLocal, or by the
            // timeout or cancel callbacks.
            var terminal = await session.Terminal.Task.ConfigureAwait(false);
            // On push the target did the deleting, so its reported files_deleted replaces the
            // local count; on pull DeleteLocal's count stands.
            if (direction == "push") filesDeleted = (int)(JsonField.Integer(terminal, "files_deleted") ?? 0);
            return Finish(terminal);
        }
        catch (OperationCanceledException)
        {
            // Both a caller cancel and the timeout surface here through linked; the caller's token
            // decides which code is reported.
            return ct.IsCancellationRequested
                ? Finish(CancelAndFail(id, "cancelled", "cancelled by caller"))
                : Finish(CancelAndFail(id, "timeout", $"no terminal state within {timeoutMs} ms"));
        }
        catch (Exception exception)
        {
            return Finish(CancelAndFail(id, "io_error", exception.Message));
        }
        finally
        {
            // After removal, late manifest chunks or terminal messages for this id find no session
            // and are ignored.
            lock (_gate) _locals.Remove(id);
            try { timeout.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Tells the target to stop, then settles the local session with a sync_error so anything
    /// awaiting its manifest or terminal task wakes; the same object is returned as the result.
    /// </summary>
    private JsonObject CancelAndFail(Guid id, string code, string detail)
    {
        _transport.SendControl(new JsonObject { ["type"] = "sync_cancel", ["request_id"] = RelayUuid.ToRelayString(id) });
        var terminal = new JsonObject
        {
            ["type"] = "sync_error",
            ["request_id"] = RelayUuid.ToRelayString(id),
            ["code"] = code
        };
        if (detail.Length > 0) terminal["message"] = detail;
        FinishLocal(id, terminal);
        return terminal;
    }

    /// <summary>
    /// Example: 600 directories send seq 0 with 512 and seq 1 with 88 marked final; an empty list
    /// sends nothing.
    /// </summary>
    private void SendMkdirChunks(Guid id, List<SyncEntry> directories)
    {
        if (directories.Count == 0) return;
        var seq = 0;
        int offset = 0;
        while (offset < directories.Count)
        {
            var take = Math.Min(512, directories.Count - offset);
            var dirs = new JsonArray();
            for (var i = 0; i < take; i++)
                dirs.Add(new JsonObject
                {
                    ["path"] = directories[offset + i].Path,
                    ["mode"] = directories[offset + i].Mode
                });
            offset += take;
            _transport.SendControl(new JsonObject
            {
                ["type"] = "sync_mkdir",
                ["request_id"] = RelayUuid.ToRelayString(id),
                ["seq"] = seq++,
                ["final"] = offset >= directories.Count,
                ["dirs"] = dirs
            });
        }
    }

    /// <summary>
    /// Same chunking as mkdir; an empty list sends no message because the loop never runs.
    /// </summary>
    private void SendDeleteChunks(Guid id, List<string> paths)
    {
        int offset = 0;
        var seq = 0;
        while (offset < paths.Count)
        {
            var take = Math.Min(512, paths.Count - offset);
            var chunk = new JsonArray();
            for (var i = 0; i < take; i++) chunk.Add(paths[offset + i]);
            offset += take;
            _transport.SendControl(new JsonObject
            {
                ["type"] = "sync_delete",
                ["request_id"] = RelayUuid.ToRelayString(id),
                ["seq"] = seq++,
                ["final"] = offset >= paths.Count,
                ["paths"] = chunk
            });
        }
    }

    /// <summary>
    /// Creates each planned directory under the local root for pull; existing ones are left alone,
    /// and an exception propagates to SyncAsync's catch as io_error.
    /// </summary>
    private static void CreateLocalDirectories(string root, List<SyncEntry> directories)
    {
        foreach (var entry in directories)
        {
            var full = SafePath.JoinRelative(root, entry.Path);
            if (!Directory.Exists(full)) Directory.CreateDirectory(full);
        }
    }

    /// <summary>
    /// Pull-side deletions, path by path: paths that fail to join, are links, are non-empty
    /// directories or throw are skipped silently, and only actual removals are counted. Unlike the
    /// target's chunk handler, one bad path does not stop the rest.
    /// </summary>
    private static int DeleteLocal(string root, List<string> paths)
    {
        var deleted = 0;
        foreach (var relative in paths)
        {
            string full;
            try { full = SafePath.JoinRelative(root, relative); }
            catch { continue; }
            try
            {
                if (Directory.Exists(full))
                {
                    if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) continue;
                    if (Directory.EnumerateFileSystemEntries(full).Any()) continue;
                    Directory.Delete(full, false);
                    deleted++;
                }
                else if (File.Exists(full))
                {
                    if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) continue;
                    File.Delete(full);
                    deleted++;
                }
            }
            catch { }  // a path that cannot be removed is left in place
        }
        return deleted;
    }

    /// <summary>
    /// Collects a remote manifest for a driving session. Chunks must arrive as seq 0, 1, 2 and so
    /// on with nothing after the final one; a gap, repeat or late chunk fails the manifest wait
    /// with manifest_protocol_error and cancels the target.
    /// </summary>
    private void HandleManifestChunk(JsonObject message, Guid id)
    {
        LocalSession? session;
        lock (_gate) _locals.TryGetValue(id, out session);
        if (session == null) return;
        var seq = JsonField.Integer(message, "seq");
        var final = JsonField.Bool(message, "final");
        if (seq != session.NextSeq || session.ManifestFinal)
        {
            session.Manifest.TrySetException(new SyncFailure("manifest_protocol_error",
                $"expected seq {session.NextSeq}, got {seq?.ToString() ?? "(none)"}"));
            _transport.SendControl(new JsonObject { ["type"] = "sync_cancel", ["request_id"] = RelayUuid.ToRelayString(id) });
            return;
        }
        session.NextSeq++;
        var entries = JsonField.Array(message, "entries");
        if (entries == null)
        {
            session.Manifest.TrySetException(new SyncFailure("manifest_protocol_error", "entries must be an array"));
            return;
        }
        try
        {
            foreach (var node in entries)
            {
                if (node is not JsonObject item) throw new SyncFailure("manifest_protocol_error", "entries item is not an object");
                session.Entries.Add(SyncEntry.FromJson(item));
            }
            // The cap is checked after a whole chunk has been appended, so the count can pass
            // 200000 by up to that chunk's size before failing.
            if (session.Entries.Count > 200000) throw new SyncFailure("too_many_entries", "manifest exceeds 200000 entries");
        }
        catch (SyncFailure failure)
        {
            session.Manifest.TrySetException(failure);
            _transport.SendControl(new JsonObject { ["type"] = "sync_cancel", ["request_id"] = RelayUuid.ToRelayString(id) });
            return;
        }
        // Only the final chunk completes the wait; until then entries accumulate in
        // session.Entries.
        if (final)
        {
            session.ManifestFinal = true;
            session.Manifest.TrySetResult(session.Entries);
        }
    }

    /// <summary>
    /// Settles a driving session: the manifest wait, if still pending, fails with the terminal's
    /// code, or connection_lost when it has none, and the terminal task gets the message. Both use
    /// Try methods, so the first terminal wins and later calls only emit activity. The session
    /// stays in _locals until SyncAsync removes it.
    /// </summary>
    private void FinishLocal(Guid id, JsonObject terminal)
    {
        LocalSession? session;
        lock (_gate) _locals.TryGetValue(id, out session);
        if (session == null) return;
        session.Manifest.TrySetException(new SyncFailure(JsonField.String(terminal, "code") ?? "connection_lost",
            JsonField.String(terminal, "message") ?? ""));
        Emit(new TransferActivity(id, TransferPhase.Ended, TransferOrigin.Local, "file", "", "", "", 0, 0, 0, 0, JsonField.String(terminal, "code") ?? JsonField.String(terminal, "type") ?? ""));
        session.Terminal.TrySetResult(terminal);
    }

    /// <summary>
    /// Target-side error reply; the message field is added only when a detail is present.
    /// </summary>
    private void SendSyncError(Guid id, string code, string message = "")
    {
        var control = new JsonObject
        {
            ["type"] = "sync_error",
            ["request_id"] = RelayUuid.ToRelayString(id),
            ["code"] = code
        };
        if (!string.IsNullOrEmpty(message)) control["message"] = message;
        _transport.SendControl(control);
        Emit(new TransferActivity(id, TransferPhase.Ended, TransferOrigin.Local, "file", "", "", "", 0, 0, 0, 0, code));
    }

    /// <summary>
    /// Called when the relay connection drops: pending authorizations are ended, target sessions
    /// are discarded with an Ended activity, and each driving session is finished with
    /// connection_lost so its SyncAsync call returns. Ids are copied under _gate and the callbacks
    /// run outside it.
    /// </summary>
    public void ConnectionLost()
    {
        _authorization.ConnectionLost();
        List<Guid> locals;
        List<Guid> targets;
        lock (_gate)
        {
            locals = _locals.Keys.ToList();
            targets = _targets.Keys.ToList();
            _targets.Clear();
        }
        foreach (var id in targets)
            Emit(new TransferActivity(id, TransferPhase.Ended, TransferOrigin.Local, "file", "", "", "", 0, 0, 0, 0, "connection_lost"));
        foreach (var id in locals)
            FinishLocal(id, new JsonObject { ["type"] = "sync_error", ["request_id"] = RelayUuid.ToRelayString(id), ["code"] = "connection_lost" });
    }

    /// <summary>
    /// State of one target-side sync from commit to finish or cancel. ManifestPaths holds the sent
    /// manifest's paths plus directories created by mkdir chunks, the only paths sync_delete may
    /// remove.
    /// </summary>
    private sealed class TargetSession
    {
        public required Guid Id { get; init; }
        public required string Root { get; init; }
        public required SafePath.PathStyle Style { get; init; }
        public bool AllowDelete { get; init; }
        public int EntriesScanned { get; set; }
        public int FilesDeleted { get; set; }
        public bool Cancelled { get; set; }
        public HashSet<string> ManifestPaths { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// State of one driving sync: NextSeq and ManifestFinal enforce manifest chunk order, Entries
    /// accumulates the chunks, and the two completion sources carry the manifest and the terminal
    /// message back to SyncAsync.
    /// </summary>
    private sealed class LocalSession
    {
        public required Guid Id { get; init; }
        public required TaskCompletionSource<JsonObject> Terminal { get; init; }
        public int NextSeq { get; set; }
        public bool ManifestFinal { get; set; }
        public CancellationTokenSource? Timeout { get; set; }
        public TaskCompletionSource<List<SyncEntry>> Manifest { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public List<SyncEntry> Entries { get; } = new();
    }
}
