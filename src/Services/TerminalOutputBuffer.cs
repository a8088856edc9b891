namespace RelayTerm.Services;

/// <summary>
/// MainWindow's terminal output pump: PTY output queues here and goes to the page in bounded
/// batches, one in flight at a time, until the page acknowledges it. Times are in seconds.
/// </summary>
public sealed class TerminalOutputBuffer
{
    public sealed record Chunk(int PtyId, string Data);
    public sealed record Batch(long Token, long Generation, IReadOnlyList<Chunk> Chunks);

    private const int MaxBatchBytes = 256 * 1024;
    private const double AckTimeoutSeconds = 5;

    private readonly object _gate = new();
    // PTY ids in the order their output first arrived, each with its queued output.
    private readonly List<(int PtyId, LinkedList<byte[]> Data)> _queues = [];
    private long _queuedBytes;
    private long _nextToken;
    private Batch? _inFlight;
    private long _inFlightBytes;
    private double _sentAt;

    /// <summary>Queued and unacknowledged bytes.</summary>
    public long PendingBytes { get { lock (_gate) return _queuedBytes + _inFlightBytes; } }

    /// <summary>How long the last acknowledged batch took, from Begin to Ack.</summary>
    public double? LastConsumptionMilliseconds { get; private set; }

    public void Append(int ptyId, byte[] bytes)
    {
        if (bytes.Length == 0) return;
        lock (_gate)
        {
            var index = _queues.FindIndex(q => q.PtyId == ptyId);
            if (index < 0) _queues.Add((ptyId, new LinkedList<byte[]>()));
            _queues[index < 0 ? ^1 : index].Data.AddLast(bytes);
            _queuedBytes += bytes.Length;
        }
    }

    /// <summary>The next batch, the active PTY's output first; null while one is in flight or
    /// nothing is queued.</summary>
    public Batch? Begin(long generation, int activePtyId, double now)
    {
        lock (_gate)
        {
            if (_inFlight is not null || _queuedBytes == 0) return null;
            var chunks = new List<Chunk>();
            var budget = MaxBatchBytes;
            foreach (var (ptyId, queue) in _queues.OrderBy(q => q.PtyId == activePtyId ? 0 : 1).ToList())
            {
                var data = new MemoryStream();
                while (budget > 0 && queue.First?.Value is { } next)
                {
                    var take = Math.Min(budget, next.Length);
                    data.Write(next, 0, take);
                    budget -= take;
                    queue.RemoveFirst();
                    // What does not fit stays at the head of the queue for the next batch.
                    if (take < next.Length) queue.AddFirst(next[take..]);
                }
                if (data.Length > 0) chunks.Add(new Chunk(ptyId, Convert.ToBase64String(data.GetBuffer(), 0, (int)data.Length)));
                if (queue.Count == 0) _queues.RemoveAll(q => q.PtyId == ptyId);
            }
            _inFlightBytes = MaxBatchBytes - budget;
            _queuedBytes -= _inFlightBytes;
            _sentAt = now;
            return _inFlight = new Batch(++_nextToken, generation, chunks);
        }
    }

    /// <summary>True when this acknowledges the batch in flight.</summary>
    public bool Ack(long token, long generation, double now)
    {
        lock (_gate)
        {
            if (!Matches(token, generation)) return false;
            LastConsumptionMilliseconds = (now - _sentAt) * 1000;
            _inFlight = null;
            _inFlightBytes = 0;
            return true;
        }
    }

    public bool Matches(long token, long generation)
    {
        lock (_gate) return _inFlight is { } batch && batch.Token == token && batch.Generation == generation;
    }

    /// <summary>The batch in flight has waited 5 s for its acknowledgement.</summary>
    public bool TimedOut(double now)
    {
        lock (_gate) return _inFlight is not null && now - _sentAt >= AckTimeoutSeconds;
    }

    /// <summary>Drops a PTY's queued output; a batch already in flight is left to its ACK.</summary>
    public void Remove(int ptyId)
    {
        lock (_gate)
        {
            var index = _queues.FindIndex(q => q.PtyId == ptyId);
            if (index < 0) return;
            _queuedBytes -= _queues[index].Data.Sum(b => (long)b.Length);
            _queues.RemoveAt(index);
        }
    }

    /// <summary>Drops everything, the batch in flight too: its late ACK matches nothing.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _queues.Clear();
            _queuedBytes = 0;
            _inFlight = null;
            _inFlightBytes = 0;
        }
    }
}
