/*
 * Pairs two ConnectionManager clients, alice and bob, to one Relay and drives endpoint features
 * between them. It covers file push and pull, folder sync, remote command execution, consent and
 * trust, and the local named-pipe front end. TestPolicy.Reset makes the two temporary roots the
 * allowed roots before either client pairs. Because EndpointPolicy is static, both clients in this
 * process share one policy, and an override changes it for both sides at once. Bob's consent
 * prompt is replaced to record each request and answer with _bobTrusts. Afterwards each side's
 * Transfers table is checked.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using RelayStub;
using RelayTerm.Net;
using RelayTerm.Remote;

namespace RelayTerm.Tests;

/// <summary>Two clients paired through the stand-in relay, each an endpoint with its own id.</summary>
public sealed class EndpointTests : IAsyncLifetime
{
    private readonly string _rootA = TestPolicy.TempDir(), _rootB = TestPolicy.TempDir();
    /// <summary>
    /// Every consent request bob was asked; guarded by a lock because prompts may arrive on other
    /// threads.
    /// </summary>
    private readonly List<ConsentRequest> _asked = [];
    private Relay _relay = null!;
    private ConnectionManager _alice = null!, _bob = null!;
    /// <summary>
    /// The answer bob's prompt gives; only the refusal test sets it to false.
    /// </summary>
    private bool _bobTrusts = true;

    public async Task InitializeAsync()
    {
        // The policy is reset before any connection exists, so both clients start from the same
        // allowed roots.
        TestPolicy.Reset(_rootA, _rootB);
        _relay = new Relay(new RelayOptions { Port = 0, AdminPort = 0, HomeDir = TestPolicy.TempDir() });
        _relay.Start();
        _alice = await Pair("alice");
        _bob = await Pair("bob");
        // The prompt is installed after pairing, which is safe because no transfer starts before a
        // test body runs.
        _bob.Consent.PromptAsync = (request, _) =>
        {
            lock (_asked) _asked.Add(request);
            return Task.FromResult(_bobTrusts);
        };
    }

    private async Task<ConnectionManager> Pair(string nickname)
    {
        // The id is the nickname plus eight hex characters of a GUID: unique per run and still
        // readable in failure output.
        var conn = new ConnectionManager { ClientId = nickname + "-" + Guid.NewGuid().ToString("N")[..8] };
        var events = new Recorder(conn);
        await conn.ConnectAndPairAsync("127.0.0.1", _relay.Port, "123456", nickname);
        events.Wait("Paired");
        return conn;
    }

    public async Task DisposeAsync()
    {
        // Clients are disposed before the relay they are connected to.
        await _alice.DisposeAsync();
        await _bob.DisposeAsync();
        await _relay.DisposeAsync();
    }

    /// <summary>
    /// Fills the file with size random bytes and sets its last-write time from Unix milliseconds,
    /// creating parent folders first.
    /// </summary>
    private static string Write(string path, int size, long mtimeMs)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        File.SetLastWriteTimeUtc(path, DateTimeOffset.FromUnixTimeMilliseconds(mtimeMs).UtcDateTime);
        return path;
    }

    private static void AssertSameFile(string expected, string actual)
    {
        Assert.Equal(File.ReadAllBytes(expected), File.ReadAllBytes(actual));
        // Comparing last-write times checks that a copy carries the source mtime across, not just
        // the bytes.
        Assert.Equal(File.GetLastWriteTimeUtc(expected), File.GetLastWriteTimeUtc(actual));
    }

    [Fact]
    public async Task FilesArePushedAndPulledWholeAfterThePeersConsent()
    {
        var local = Write(Path.Combine(_rootA, "a.bin"), 300_000, 1_600_000_000_000);
        // The push returns the final reply: its type must be file_complete and its sha256 the
        // lowercase hex hash of the local bytes. Bob is asked exactly once, with alice as source.
        var pushed = await _alice.Files!.CopyAsync(_bob.ClientId, "push", Path.Combine(_rootB, "a.bin"), local);
        Assert.Equal("file_complete", JsonField.String(pushed, "type"));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(local))).ToLowerInvariant(), JsonField.String(pushed, "sha256"));
        AssertSameFile(local, Path.Combine(_rootB, "a.bin"));
        Assert.Equal(_alice.ClientId, Assert.Single(_asked).SourceId);

        var remote = Write(Path.Combine(_rootB, "b.bin"), 70_000, 1_650_000_000_000);
        // The pull leaves _asked at one entry, so consent given once to a source is not asked for
        // again.
        var pulled = await _alice.Files.CopyAsync(_bob.ClientId, "pull", remote, Path.Combine(_rootA, "b.bin"));
        Assert.Equal("file_complete", JsonField.String(pulled, "type"));
        AssertSameFile(remote, Path.Combine(_rootA, "b.bin"));
        Assert.Single(_asked);

        // Alice's rows list the later pull before the push. Bob's rows are all Remote, and his
        // side finishes on its own, so the test spins up to ten seconds for his active count to
        // reach zero.
        Assert.Equal([("pull", "done"), ("push", "done")], _alice.Transfers.Rows().Select(r => (r.Direction, r.State)));
        Assert.All(_bob.Transfers.Rows(), r => Assert.Equal(TransferOrigin.Remote, r.Origin));
        Assert.True(SpinWait.SpinUntil(() => _bob.Transfers.ActiveCount == 0, TimeSpan.FromSeconds(10)));
        Assert.Equal([("pull", "done"), ("push", "done")], _bob.Transfers.Rows().Select(r => (r.Direction, r.State)));
    }

    [Fact]
    public async Task FoldersSyncEachWayAndDeleteWhatTheSourceLacksWhenTheTargetAllowsIt()
    {
        var source = Path.Combine(_rootA, "src");
        Write(Path.Combine(source, "x.txt"), 10, 1_600_000_000_000);
        Write(Path.Combine(source, "sub", "y.txt"), 20, 1_600_000_000_000);
        var target = Path.Combine(_rootB, "dst");
        // stale.txt exists only in the target, so it is the one file a deleting sync should
        // remove.
        Write(Path.Combine(target, "stale.txt"), 5, 1_600_000_000_000);

        // While sync delete is not allowed, a deleting push is refused as "unsupported", which
        // maps to CLI exit 126.
        var refused = await _alice.Sync!.SyncAsync(_bob.ClientId, "push", target, source, delete: true);
        Assert.Equal("unsupported", refused.Code);
        Assert.Equal(126, refused.ToCliExitCode());

        EndpointPolicy.UseRuntimeOverrides(allowSyncDelete: true);
        // Once allowed, the push sends x.txt and sub/y.txt and deletes stale.txt, giving (2, 1).
        var pushed = await _alice.Sync.SyncAsync(_bob.ClientId, "push", target, source, delete: true);
        Assert.True(pushed.Succeeded, pushed.Code);
        Assert.Equal((2, 1), (pushed.FilesSent, pushed.FilesDeleted));
        AssertSameFile(Path.Combine(source, "sub", "y.txt"), Path.Combine(target, "sub", "y.txt"));
        Assert.False(File.Exists(Path.Combine(target, "stale.txt")));
        Assert.Contains(_alice.Transfers.Rows(), r => r.Kind == "sync" && r.State == "done");

        // Adding z.txt leaves three files in the target, so pulling into a folder that does not
        // yet exist sends 3 and recreates sub/.
        Write(Path.Combine(target, "z.txt"), 30, 1_700_000_000_000);
        var copy = Path.Combine(_rootA, "copy");
        var pulled = await _alice.Sync.SyncAsync(_bob.ClientId, "pull", target, copy);
        Assert.True(pulled.Succeeded, pulled.Code);
        Assert.Equal(3, pulled.FilesSent);
        AssertSameFile(Path.Combine(target, "z.txt"), Path.Combine(copy, "z.txt"));
        Assert.True(File.Exists(Path.Combine(copy, "sub", "y.txt")));
    }

    [Fact]
    public async Task ACommandOnThePeerStreamsItsOutputAndExitCodeAndIsRefusedWithoutAllowExec()
    {
        EndpointPolicy.UseRuntimeOverrides(allowExec: true);
        var output = new StringBuilder();
        // argv runs through sh in cwd _rootB, so $PWD prints the root. The callback receives the
        // stream name and raw bytes, and exit 5 comes back as CLI code 5 with no Error.
        var result = await _alice.Exec!.RunRemoteAsync(_bob.ClientId, ["sh", "-c", "echo out-$PWD; echo err >&2; exit 5"], _rootB,
            null, 10_000, (stream, data) => { lock (output) output.Append(stream + ":" + Encoding.UTF8.GetString(data)); });
        Assert.Null(result.Error);
        Assert.Equal(5, result.ToCliExitCode());
        Assert.Contains("stdout:out-" + _rootB, output.ToString());
        Assert.Contains("stderr:err", output.ToString());

        EndpointPolicy.UseRuntimeOverrides(allowExec: false);
        // With exec turned off, the same call fails with error code "unsupported" and CLI code
        // 126.
        var refused = await _alice.Exec.RunRemoteAsync(_bob.ClientId, ["true"], _rootB, null, 10_000, null);
        Assert.Equal("unsupported", JsonField.String(refused.Error!, "code"));
        Assert.Equal(126, refused.ToCliExitCode());
    }

    [Fact]
    public async Task AnUntrustedSourceIsRefusedWhenThePeerSaysNoAndAnUnknownPeerIsOffline()
    {
        _bobTrusts = false;
        var local = Write(Path.Combine(_rootA, "a.bin"), 100, 1_600_000_000_000);
        // Bob saying no yields permission_denied. No file is written, alice is not added to the
        // trusted sources, and bob's only row ends "failed".
        var refused = await _alice.Files!.CopyAsync(_bob.ClientId, "push", Path.Combine(_rootB, "a.bin"), local);
        Assert.Equal("permission_denied", JsonField.String(refused, "code"));
        Assert.False(File.Exists(Path.Combine(_rootB, "a.bin")));
        Assert.DoesNotContain(_alice.ClientId, EndpointPolicy.TrustedSources);
        Assert.Equal("failed", Assert.Single(_bob.Transfers.Rows()).State);

        // An unknown target id is reported as target_offline.
        var offline = await _alice.Files.CopyAsync("nobody", "push", Path.Combine(_rootB, "a.bin"), local);
        Assert.Equal("target_offline", JsonField.String(offline, "code"));
    }

    [Fact]
    public async Task TheLocalPipeRunsCopyAndExecThroughThePairedConnection()
    {
        EndpointPolicy.UseRuntimeOverrides(allowExec: true);
        var pipe = "relayterm-test-" + Guid.NewGuid().ToString("N")[..8];
        // The pipe takes factories rather than service instances, so it reads alice's current
        // services at each request. A random pipe name keeps runs apart.
        await using var ipc = new LocalEndpointIpc(() => _alice.Exec, () => _alice.Files, () => _alice.Sync, pipe);
        ipc.Start();
        Assert.True(JsonField.Bool(Assert.Single(await LocalEndpointIpcTests.Ask(pipe, "{\"op\":\"status\"}\n")), "connected"));

        var local = Write(Path.Combine(_rootA, "c.bin"), 1000, 1_600_000_000_000);
        var copy = new JsonObject
        {
            ["op"] = "copy", ["target_id"] = _bob.ClientId, ["direction"] = "push",
            ["remote_path"] = Path.Combine(_rootB, "c.bin"), ["local_path"] = local,
        };
        // The reply stream holds file_progress lines and ends with file_complete carrying
        // exit_code_cli 0.
        var copied = await LocalEndpointIpcTests.Ask(pipe, copy.ToJsonString() + "\n");
        Assert.Equal(("file_complete", 0L), (JsonField.String(copied[^1], "type"), JsonField.Integer(copied[^1], "exit_code_cli")));
        Assert.Contains(copied, m => JsonField.String(m, "type") == "file_progress");
        AssertSameFile(local, Path.Combine(_rootB, "c.bin"));

        var exec = new JsonObject { ["op"] = "exec", ["target_id"] = _bob.ClientId, ["argv"] = new JsonArray("sh", "-c", "echo hi; exit 3"), ["cwd"] = _rootB };
        var ran = await LocalEndpointIpcTests.Ask(pipe, exec.ToJsonString() + "\n");
        // The first exec reply carries stdout as base64 in "data"; the last is exec_exit with
        // exit_code_cli 3.
        Assert.Equal("hi\n", Encoding.UTF8.GetString(Convert.FromBase64String(JsonField.String(ran[0], "data")!)));
        Assert.Equal(("exec_exit", 3L), (JsonField.String(ran[^1], "type"), JsonField.Integer(ran[^1], "exit_code_cli")));
    }
}
