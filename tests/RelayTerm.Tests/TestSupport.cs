using System.Collections.Concurrent;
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
    private readonly BlockingCollection<JsonObject> _sent = new();
    public bool IsConnected => true;
    public void SendControl(JsonObject message) => _sent.Add(message);
    public Task<IRemoteDataStream> OpenDataStreamAsync(RtdsHeader header, CancellationToken ct) =>
        throw new NotSupportedException();

    public JsonObject Next() =>
        _sent.TryTake(out var message, TimeSpan.FromSeconds(10)) ? message : throw new TimeoutException("no frame sent");
}
