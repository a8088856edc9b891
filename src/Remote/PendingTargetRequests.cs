namespace RelayTerm.Remote;

/// <summary>
/// The target side's authorization window per request id: from the request's first frame until
/// the service commits to it (or the window ends by cancel, timeout, connection loss or disposal).
/// A committed request is not ended, so its later frames still reach the service. Ended and
/// committed ids are remembered, so a replayed first frame cannot begin again.
/// </summary>
public sealed class PendingTargetRequests
{
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Request> _open = new();
    private readonly HashSet<Guid> _ended = new();
    private readonly HashSet<Guid> _committed = new();

    /// <summary>Null for an id already begun, committed or ended.</summary>
    public Request? Begin(Guid id)
    {
        lock (_gate)
        {
            if (_open.ContainsKey(id) || _ended.Contains(id) || _committed.Contains(id)) return null;
            return _open[id] = new Request(this, id);
        }
    }

    public bool IsEnded(Guid id)
    {
        lock (_gate) return _ended.Contains(id);
    }

    /// <summary>True when this ended a window that was still open.</summary>
    public bool Cancel(Guid id, string code)
    {
        Request? request;
        lock (_gate) _open.TryGetValue(id, out request);
        return request is not null && End(request, code);
    }

    public void ConnectionLost()
    {
        List<Request> open;
        lock (_gate) open = _open.Values.ToList();
        foreach (var request in open) End(request, "connection_lost");
    }

    private bool End(Request request, string code)
    {
        lock (_gate)
        {
            if (!_open.Remove(request.Id)) return false;
            _ended.Add(request.Id);
            request.ErrorCode = code;
            request.Timer?.Dispose();
        }
        // Cancelled outside the lock: the token's callbacks may call back into this class.
        request.Source.Cancel();
        return true;
    }

    public sealed class Request : IDisposable
    {
        private readonly PendingTargetRequests _owner;
        internal readonly CancellationTokenSource Source = new();
        internal Timer? Timer;

        internal Request(PendingTargetRequests owner, Guid id) { _owner = owner; Id = id; }

        public Guid Id { get; }
        /// <summary>Fires once the window ends.</summary>
        public CancellationToken Token => Source.Token;
        /// <summary>Why the window ended: the cancel's code, "timeout" or "connection_lost".</summary>
        public string ErrorCode { get; internal set; } = "cancelled";

        public void Check()
        {
            lock (_owner._gate)
                if (_owner._ended.Contains(Id)) throw new OperationCanceledException(ErrorCode);
        }

        /// <summary>Ends the window with "timeout" unless it commits within timeoutMs.</summary>
        public void Arm(long timeoutMs)
        {
            lock (_owner._gate)
            {
                if (!_owner._open.ContainsKey(Id)) return;
                Timer?.Dispose();
                Timer = new Timer(_ => _owner.End(this, "timeout"), null, timeoutMs, Timeout.Infinite);
            }
        }

        /// <summary>Runs the action atomically against Cancel and closes the window; throws
        /// OperationCanceledException if the window already ended. An action that throws leaves
        /// the window open.</summary>
        public void Commit(Action action)
        {
            lock (_owner._gate)
            {
                if (!_owner._open.ContainsKey(Id)) throw new OperationCanceledException(ErrorCode);
                action();
                _owner._open.Remove(Id);
                _owner._committed.Add(Id);
                Timer?.Dispose();
            }
        }

        /// <summary>A window that never committed is ended.</summary>
        public void Dispose() => _owner.End(this, ErrorCode);
    }
}
