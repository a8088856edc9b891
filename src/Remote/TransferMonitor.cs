using System.Linq;

namespace RelayTerm.Remote;

/// <summary>
/// One row of 传输-tab. Live rows update <c>Bytes</c> in place; history rows are
/// frozen copies appended when the underlying activity completes.
/// </summary>
public sealed record TransferSnapshot(
    Guid Id, TransferOrigin Origin, string Kind, string Direction,
    string RemotePath, string LocalPath, ulong Bytes, ulong Total,
    int FilesDone, int FilesTotal, string State, string Code,
    DateTime StartedUtc, DateTime UpdatedUtc, int FilesDeleted = 0)
{
    public bool IsActive => State == "active";

    /// <summary>For syncs prefer files (bytes lag: zero-byte deletions produce no
    /// progress events); for single-file transfers bytes are the honest gauge.</summary>
    public double Percent => Kind == "sync" && FilesTotal > 0
        ? Math.Min(100d, FilesDone * 100d / FilesTotal)
        : Total == 0 ? (State == "active" ? 0d : 100d) : Math.Min(100d, Bytes * 100d / Total);

    /// <summary>Human line, e.g. "对端同步 ← /srv/app" or "本机复制 ← a.bin".</summary>
    public string Describe() =>
        $"{(Origin == TransferOrigin.Local ? "本机" : "对端")}{(Kind == "sync" ? "同步" : "复制")} {(Direction == "pull" ? "←" : "→")} {(string.IsNullOrEmpty(RemotePath) ? LocalPath : RemotePath)}";
}

/// <summary>
/// Records every transfer the app initiates — from both presentations, since
/// they share the services — and exposes live + recent rows for 传输-tab.
/// UI thread in, UI thread out; no marshalling tail.
/// </summary>
public sealed class TransferMonitor
{
    public const int MaxHistory = 50;

    private readonly object _gate = new();
    private readonly Dictionary<Guid, TransferSnapshot> _live = [];
    private readonly LinkedList<TransferSnapshot> _history = [];

    /// <summary>Fires on the calling (UI) thread for every row change.</summary>
    public event Action<TransferSnapshot>? Changed;

    /// <summary>
    /// Either service may be null; each one given is subscribed once per call.
    /// </summary>
    public void Attach(RemoteFileService? files, RemoteSyncService? sync)
    {
        if (files is not null) files.Activity += Record;
        if (sync is not null) sync.Activity += Record;
    }

    /// <summary>Active rows (started first) above recent history.</summary>
    public IReadOnlyList<TransferSnapshot> Rows()
    {
        lock (_gate)
            return _live.Values.OrderBy(row => row.StartedUtc).Concat(_history).ToList();
    }

    public int ActiveCount { get { lock (_gate) return _live.Count; } }

    /// <summary>
    /// Only history is cleared; active rows stay in place.
    /// </summary>
    public void Clear() { lock (_gate) _history.Clear(); }

    internal void Record(TransferActivity activity)
    {
        TransferSnapshot? row = null;
        lock (_gate)
        {
            switch (activity.Phase)
            {
                // A second Started for an Id already live is ignored, so the original start time
                // and counters are kept.
                case TransferPhase.Started when !_live.ContainsKey(activity.Id):
                    var now = DateTime.UtcNow;
                    row = new TransferSnapshot(activity.Id, activity.Origin, activity.Kind, activity.Direction,
                        activity.RemotePath, activity.LocalPath, activity.Bytes, activity.Total,
                        activity.FilesDone, activity.FilesTotal, "active", "", now, now);
                    _live[activity.Id] = row;
                    break;
                // Progress for an Id that is not live (never started, or already ended) is dropped
                // and raises no event.
                case TransferPhase.Progress when _live.TryGetValue(activity.Id, out var live):
                    // A zero Total or FilesTotal in a progress event keeps the last known value,
                    // so a partial report does not reset the gauge. Bytes is always taken as
                    // reported.
                    row = live with
                    {
                        Bytes = activity.Bytes,
                        Total = activity.Total > 0 ? activity.Total : live.Total,
                        FilesDone = activity.FilesTotal > 0 ? activity.FilesDone : live.FilesDone,
                        FilesTotal = activity.FilesTotal > 0 ? activity.FilesTotal : live.FilesTotal,
                        FilesDeleted = activity.FilesDeleted > 0 ? activity.FilesDeleted : live.FilesDeleted,
                        UpdatedUtc = DateTime.UtcNow,
                    };
                    _live[activity.Id] = row;
                    break;
                // Removing from the live map first means a repeated Ended finds nothing and cannot
                // add a second history row.
                case TransferPhase.Ended when _live.Remove(activity.Id, out var ended):
                    // Only an empty code or "file_complete" / "sync_complete" counts as success;
                    // any other code, including one not seen before, marks the row "failed".
                    var ok = activity.Code is "" or "file_complete" or "sync_complete";
                    row = ended with
                    {
                        State = ok ? "done" : "failed",
                        Code = activity.Code,
                        Bytes = activity.Bytes > 0 ? activity.Bytes : ended.Bytes,
                        FilesDone = activity.FilesTotal > 0 ? activity.FilesDone : ended.FilesDone,
                        FilesDeleted = activity.FilesDeleted > 0 ? activity.FilesDeleted : ended.FilesDeleted,
                        UpdatedUtc = DateTime.UtcNow,
                    };
                    // Newest first, trimmed from the tail: after 50 rows, the 51st finished
                    // transfer evicts the oldest one.
                    _history.AddFirst(row);
                    while (_history.Count > MaxHistory) _history.RemoveLast();
                    break;
                // Refused goes straight to history with no live row and no Id check, so each
                // refusal adds its own row.
                case TransferPhase.Refused:
                    var at = DateTime.UtcNow;
                    row = new TransferSnapshot(activity.Id, activity.Origin, activity.Kind, activity.Direction,
                        activity.RemotePath, activity.LocalPath, activity.Bytes, activity.Total,
                        activity.FilesDone, activity.FilesTotal, "failed", activity.Code, at, at, activity.FilesDeleted);
                    _history.AddFirst(row);
                    while (_history.Count > MaxHistory) _history.RemoveLast();
                    break;
            }
        }
        // The event is raised outside the lock, so handlers can call Rows or ActiveCount without
        // re-entering it.
        if (row is not null) Changed?.Invoke(row);
    }
}
