using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace RelayTerm.Remote;

/// <summary>Global per-attachment receive-work admission, shared by the terminal bridge and files.
/// Reserve admits complete decoded messages (never fragments) or fails closed with a diagnostic.</summary>
internal sealed class EndpointWorkBudget
{
    private readonly object _gate = new();
    private int _frames;
    private int _bytes;

    /// <exception cref="IOException">Exhausting the budget.</exception>
    public Reservation Reserve(JsonObject message)
    {
        // Admission is charged on the message's serialized UTF-8 size; ToJsonString runs once per frame.
        int bytes = Encoding.UTF8.GetByteCount(message.ToJsonString());
        bool admitted;
        lock (_gate)
        {
            // The long addition keeps a large message from overflowing int before the 16 MiB
            // comparison.
            admitted = _frames < 4096
                && (long)_bytes + bytes <= 16777216L;
            // Frames and bytes are charged together, so a single Lease can undo exactly this
            // charge.
            if (admitted) { _frames++; _bytes += bytes; }
        }
        if (!admitted)
            throw new IOException("endpoint receive work exceeded 4096 frames / 16 MiB");
        return new Reservation(this, bytes);
    }

    internal sealed class Reservation : IDisposable
    {
        private IDisposable? _lease;

        public Reservation(EndpointWorkBudget owner, int bytes)
        {
            _lease = new Lease(owner, bytes);
        }

        /// <summary>
        /// Hands the lease to a new owner; after this, disposing the Reservation releases nothing.
        /// </summary>
        public IDisposable Transfer() =>
            Interlocked.Exchange(ref _lease, null)
            ?? throw new InvalidOperationException("reservation already transferred");

        /// <summary>
        /// Disposes only while the lease is still held, so a transferred reservation is not
        /// released twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _lease, null)?.Dispose();
    }

    /// <summary>Releases exactly one reservation exactly once, whole, at terminal disposal.
    /// Double dispose does not undo another frame's reservation.</summary>
    private sealed class Lease : IDisposable
    {
        private EndpointWorkBudget? _owner;
        private int _bytes;
        private int _released;

        public Lease(EndpointWorkBudget owner, int bytes)
        {
            _owner = owner;
            _bytes = bytes;
        }

        public void Dispose()
        {
            // The first Dispose wins; later calls return without decrementing the counters again.
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            var owner = _owner!;
            lock (owner._gate) { owner._frames--; owner._bytes -= _bytes; }
        }
    }
}
