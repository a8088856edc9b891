/*
 * Shared helpers for the test project: a reset that moves the process-wide EndpointPolicy onto a
 * fresh temporary file, a transport stub that captures control frames, and a recorder for
 * ConnectionManager events. Recorder lets a test wait for events raised on other threads. It
 * blocks on a monitor until a matching event arrives or a deadline passes.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using RelayTerm.Remote;

// EndpointPolicy is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RelayTerm.Tests;

static class TestPolicy
{
    /// <summary>A fresh policy file in a temporary folder, with the given roots in force.</summary>
    public static string Reset(params string[] roots)
    {
        // Each call uses a new folder, so no trust saved by another test carries over. Roots are
        // applied as runtime overrides only when some are given.
        var dir = Directory.CreateTempSubdirectory("relayterm-policy-").FullName;
        EndpointPolicy.StoragePathForTesting = Path.Combine(dir, "endpoint-policy.json");
        EndpointPolicy.ReloadForTesting();
        if (roots.Length > 0) EndpointPolicy.UseRuntimeOverrides(allowedRoots: roots);
        return EndpointPolicy.StoragePathForTesting;
    }

    public static string TempDir() => Directory.CreateTempSubdirectory("relayterm-").FullName;
}

/// <summary>Records the control frames a service sends; it has no data connections.</summary>
sealed class RecordingTransport : IRemoteTransport
{
    /// <summary>
    /// A blocking collection lets Next wait for frames sent from another thread.
    /// </summary>
    private readonly BlockingCollection<JsonObject> _sent = new();
    public bool IsConnected => true;
    public void SendControl(JsonObject message) => _sent.Add(message);
    /// <summary>
    /// Any attempt to open a data stream through this stub throws.
    /// </summary>
    public Task<IRemoteDataStream> OpenDataStreamAsync(RtdsHeader header, CancellationToken ct) =>
        throw new NotSupportedException();

    /// <summary>
    /// Frames come out in send order, and Next fails after ten seconds without one.
    /// </summary>
    public JsonObject Next() =>
        _sent.TryTake(out var message, TimeSpan.FromSeconds(10)) ? message : throw new TimeoutException("no frame sent");
}

/// <summary>Records a ConnectionManager's events; Wait returns the next matching one in arrival order.</summary>
sealed class Recorder
{
    private readonly List<(string Name, object?[] Args)> _events = [];
    /// <summary>
    /// Index of the first event not yet scanned. Each Wait resumes after the previous match, so an
    /// event is returned at most once.
    /// </summary>
    private int _cursor;

    public Recorder(RelayTerm.Net.ConnectionManager c)
    {
        c.Paired += info => Add("Paired", info);
        c.PairFailed += message => Add("PairFailed", message);
        c.Disconnected += reason => Add("Disconnected", reason);
        c.RecoveryScheduled += (attempt, seconds) => Add("RecoveryScheduled", attempt, seconds);
        c.PtyOutput += (id, data) => Add("PtyOutput", id, Encoding.UTF8.GetString(Convert.FromBase64String(data)));
        c.PtyListReceived += list => Add("PtyListReceived", list);
        c.PtyExited += (id, code) => Add("PtyExited", id, code);
        c.PtyError += (id, reason) => Add("PtyError", id, reason);
        c.RTTUpdated += rtt => Add("RTTUpdated", rtt);
        c.AgentOffline += reason => Add("AgentOffline", reason);
        c.AgentOnline += machine => Add("AgentOnline", machine);
        c.Kicked += (reason, by) => Add("Kicked", reason, by);
        c.ControllerListReceived += (list, limit, current) => Add("ControllerListReceived", list, limit, current);
        c.ControllerJoined += (id, nickname) => Add("ControllerJoined", id, nickname);
        c.FsResultReceived += result => Add("FsResultReceived", result);
    }

    private void Add(string name, params object?[] args)
    {
        // PulseAll wakes a blocked Wait so it rescans the list with the new event.
        lock (_events) { _events.Add((name, args)); Monitor.PulseAll(_events); }
    }

    public object?[] Wait(string name, Func<object?[], bool>? match = null, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        lock (_events)
        {
            while (true)
            {
                // Non-matching events are skipped for good: a later Wait for that name will not
                // see them.
                for (; _cursor < _events.Count; _cursor++)
                    if (_events[_cursor].Name == name && (match?.Invoke(_events[_cursor].Args) ?? true))
                        return _events[_cursor++].Args;
                var left = deadline - DateTime.UtcNow;
                // Monitor.Wait releases the lock while waiting, and a false return means the
                // remaining time ran out. The timeout message lists every event seen.
                if (left <= TimeSpan.Zero || !Monitor.Wait(_events, left))
                    throw new TimeoutException($"no {name}; seen: {string.Join(", ", _events.Select(e => e.Name))}");
            }
        }
    }
}
