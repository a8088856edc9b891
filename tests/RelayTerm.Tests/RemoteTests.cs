/*
 * Unit tests for the endpoint building blocks, each exercised directly: PendingTargetRequests and
 * its per-request window, FileReceiver's staged write and its target checks, NdjsonFramer's line
 * splitting, and the persisted EndpointPolicy with its overrides. They also cover
 * RemoteExecService refusing when exec is off and LocalEndpointIpc answering over a real named
 * pipe. EndpointPolicy is static and shared by every test, so most tests call TestPolicy.Reset
 * first. Ask is internal so the endpoint integration tests can reuse it.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using RelayTerm.Remote;

namespace RelayTerm.Tests;

public class PendingTargetRequestsTests
{
    [Fact]
    public void CancelBeforeCommitEndsTheWindowAndCommitThenRefuses()
    {
        var requests = new PendingTargetRequests();
        var id = Guid.NewGuid();
        // Cancelling before Commit cancels the token and marks the id ended. Later Commit or Check
        // then throw OperationCanceledException without running the action, and the ended id
        // cannot Begin again.
        var request = requests.Begin(id)!;
        Assert.True(requests.Cancel(id, "cancelled"));
        Assert.True(request.Token.IsCancellationRequested);
        Assert.True(requests.IsEnded(id));
        var ran = false;
        Assert.Throws<OperationCanceledException>(() => request.Commit(() => ran = true));
        Assert.Throws<OperationCanceledException>(request.Check);
        Assert.False(ran);
        Assert.Null(requests.Begin(id));
    }

    [Fact]
    public void ACommittedRequestIsNotEndedByCancelOrDisposeAndCannotBeginAgain()
    {
        var requests = new PendingTargetRequests();
        var id = Guid.NewGuid();
        var request = requests.Begin(id)!;
        var ran = false;
        // Once Commit has run its action, Dispose does not end the request and Cancel returns
        // false. The id is still spent, so Begin returns null.
        request.Commit(() => ran = true);
        request.Dispose();
        Assert.True(ran);
        Assert.False(requests.Cancel(id, "cancelled"));
        Assert.False(requests.IsEnded(id));
        Assert.Null(requests.Begin(id));
    }

    [Fact]
    public void AnArmedWindowTimesOutAndAnUncommittedDisposeEndsIt()
    {
        var requests = new PendingTargetRequests();
        var timed = requests.Begin(Guid.NewGuid())!;
        // Arm starts the window's timer; with 20 the token must cancel well inside the five-second
        // wait, leaving ErrorCode "timeout".
        timed.Arm(20);
        Assert.True(timed.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(5)));
        Assert.Equal("timeout", timed.ErrorCode);

        var id = Guid.NewGuid();
        // Disposing a request that never committed ends its id.
        requests.Begin(id)!.Dispose();
        Assert.True(requests.IsEnded(id));

        var lost = requests.Begin(Guid.NewGuid())!;
        // ConnectionLost ends every open request, tagging each with "connection_lost".
        requests.ConnectionLost();
        Assert.Equal("connection_lost", lost.ErrorCode);
    }
}

public class FileReceiverTests
{
    /// <summary>
    /// Lowercase hex SHA-256, the form the receiver compares against.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    [Fact]
    public async Task CommitReplacesTheTargetWholeWithItsMtimeAndLeavesNoTemporaryFile()
    {
        var root = TestPolicy.TempDir();
        TestPolicy.Reset(root);
        var target = Path.Combine(root, "a.bin");
        File.WriteAllText(target, "old");
        var data = RandomNumberGenerator.GetBytes(100_000);
        var seen = new List<ulong>();
        // The arguments are id, target, expected length, expected hash, mode, mtime in Unix
        // milliseconds, overwrite, root enforcement and a progress callback.
        using var receiver = FileReceiver.Create(Guid.NewGuid(), target, (ulong)data.Length, Sha(data), 420,
            1_700_000_000_000, overwrite: true, enforceRoot: true, (received, _) => seen.Add(received));
        await receiver.AppendAsync(data.AsMemory(0, 60_000), default);
        // After the first 60,000 bytes the target still reads "old", so the data is staged
        // elsewhere until Commit.
        Assert.Equal("old", File.ReadAllText(target));
        await receiver.AppendAsync(data.AsMemory(60_000), default);
        // Commit returns the hash, then swaps the target in whole with the given mtime. Progress
        // reports cumulative counts (60,000 then 100,000), and only one file is left in the root.
        Assert.Equal(Sha(data), receiver.Commit());
        Assert.Equal(data, File.ReadAllBytes(target));
        Assert.Equal(1_700_000_000_000, new DateTimeOffset(File.GetLastWriteTimeUtc(target)).ToUnixTimeMilliseconds());
        Assert.Equal([60_000UL, 100_000UL], seen);
        Assert.Single(Directory.GetFiles(root));
    }

    [Fact]
    public async Task MismatchesFailAndDisposeRemovesTheTemporaryFile()
    {
        var root = TestPolicy.TempDir();
        TestPolicy.Reset(root);
        var data = Encoding.UTF8.GetBytes("hello");
        var target = Path.Combine(root, "b.txt");

        // An all-zero expected hash cannot match "hello", so Commit fails with sha256_mismatch.
        using (var wrongSha = FileReceiver.Create(Guid.NewGuid(), target, 5, new string('0', 64), 420, 0, false, true, null))
        {
            await wrongSha.AppendAsync(data, default);
            Assert.Equal("sha256_mismatch", Assert.Throws<FileFailure>(() => wrongSha.Commit()).Code);
        }
        // Declaring 6 bytes and sending 5 fails Commit with length_mismatch, and a later append
        // fails the same way. Once both receivers are disposed, no staged file or target remains.
        using (var shortFile = FileReceiver.Create(Guid.NewGuid(), target, 6, Sha(data), 420, 0, false, true, null))
        {
            await shortFile.AppendAsync(data, default);
            Assert.Equal("length_mismatch", Assert.Throws<FileFailure>(() => shortFile.Commit()).Code);
            Assert.Equal("length_mismatch", (await Assert.ThrowsAsync<FileFailure>(() => shortFile.AppendAsync(data, default))).Code);
        }
        Assert.Empty(Directory.GetFiles(root));
        Assert.False(File.Exists(target));
    }

    [Fact]
    public void TargetsAreRefusedOutsideTheRootsOrOverAnExistingFile()
    {
        var root = TestPolicy.TempDir();
        var outside = TestPolicy.TempDir();
        TestPolicy.Reset(root);
        var sha = new string('a', 64);
        var existing = Path.Combine(root, "exists.txt");
        File.WriteAllText(existing, "x");

        // ValidateTarget returns the path when accepted and throws FileFailure with a code when
        // refused.
        FileFailure Refusal(string path, bool overwrite = false, bool enforceRoot = true) =>
            Assert.Throws<FileFailure>(() => FileReceiver.ValidateTarget(path, 1, sha, 420, 0, overwrite, enforceRoot));
        // With root enforcement on, these cases are refused: a path outside the roots
        // (path_outside_root), an existing file without overwrite (already_exists), a relative
        // path (invalid_request), and a hash that is not the 64-character form (invalid_request).
        Assert.Equal("path_outside_root", Refusal(Path.Combine(outside, "x")).Code);
        Assert.Equal("already_exists", Refusal(existing).Code);
        Assert.Equal("invalid_request", Refusal("relative/x").Code);
        Assert.Equal("invalid_request", Assert.Throws<FileFailure>(() => FileReceiver.ValidateTarget(Path.Combine(root, "y"), 1, "ABC", 420, 0, false, true)).Code);
        // Turning enforcement off accepts the outside path, and overwrite accepts the existing
        // file.
        Assert.Equal(Path.Combine(outside, "x"), FileReceiver.ValidateTarget(Path.Combine(outside, "x"), 1, sha, 420, 0, false, false));
        Assert.Equal(existing, FileReceiver.ValidateTarget(existing, 1, sha, 420, 0, true, true));
    }
}

public class NdjsonFramerTests
{
    [Fact]
    public void LinesSplitAcrossReadsComeOutWholeAndALastLineFlushes()
    {
        var framer = new NdjsonFramer(64);
        var lines = new List<string>();
        var bytes = Encoding.UTF8.GetBytes("{\"a\":\"中文\"}\n{\"b\":2}\n{\"c\"");
        // Feeding one byte at a time splits the multi-byte characters across calls, yet whole
        // decoded lines come out. The unterminated tail appears only on Flush.
        foreach (var b in bytes) framer.Feed([b], lines.Add);
        Assert.Equal(["{\"a\":\"中文\"}", "{\"b\":2}"], lines);
        framer.Flush(lines.Add);
        Assert.Equal("{\"c\"", lines[^1]);
    }

    [Fact]
    public void AnOverLongLineNeverBecomesALine()
    {
        // With a limit of 8, the 7-byte line survives, but the 10-byte line split over two feeds
        // and the 8-byte unterminated tail are both dropped. The framer resumes cleanly at the
        // line after an over-long one.
        var framer = new NdjsonFramer(8);
        var lines = new List<string>();
        framer.Feed(Encoding.UTF8.GetBytes("0123"), lines.Add);
        framer.Feed(Encoding.UTF8.GetBytes("456789\nok\n"), lines.Add);
        framer.Feed(Encoding.UTF8.GetBytes("1234567\n12345678"), lines.Add);
        framer.Flush(lines.Add);
        Assert.Equal(["ok", "1234567"], lines);
    }
}

public class EndpointPolicyTests
{
    [Fact]
    public void EnvironmentOverridesWinForThisRunWithoutBeingPersisted()
    {
        // Reset returns the policy file path. The variables are cleared in finally because the
        // environment is process-wide.
        var path = TestPolicy.Reset();
        var root = TestPolicy.TempDir();
        EndpointPolicy.AllowExec = false;
        Environment.SetEnvironmentVariable(EndpointPolicy.EnvAllowExec, "yes");
        Environment.SetEnvironmentVariable(EndpointPolicy.EnvAllowedRoots, root);
        Environment.SetEnvironmentVariable(EndpointPolicy.EnvMaxFileSize, "5");
        try { EndpointPolicy.ApplyEnvironmentOverrides(); }
        finally
        {
            foreach (var name in new[] { EndpointPolicy.EnvAllowExec, EndpointPolicy.EnvAllowedRoots, EndpointPolicy.EnvMaxFileSize })
                Environment.SetEnvironmentVariable(name, null);
        }
        // The overrides apply for this run only: the stored AllowExec stays false, and sync delete
        // is not marked overridden since no variable set it.
        Assert.True(EndpointPolicy.AllowExec);
        Assert.False(EndpointPolicy.StoredAllowExec);
        Assert.Equal([root], EndpointPolicy.AllowedRoots);
        Assert.Equal(5UL, EndpointPolicy.MaxFileSize);
        Assert.False(EndpointPolicy.AllowSyncDeleteOverridden);

        // Setting roots saves them. Reloading discards the environment overrides, drops the
        // relative entry and sorts the rest.
        EndpointPolicy.AllowedRoots = ["/srv/b", "/srv/a", "relative"];
        EndpointPolicy.ReloadForTesting();
        Assert.False(EndpointPolicy.AllowExec);
        Assert.Equal(["/srv/a", "/srv/b"], EndpointPolicy.AllowedRoots);
        Assert.Contains("/srv/a", File.ReadAllText(path));
    }

    [Fact]
    public void TrustIsAddedDurablyButNotWhileTheTrustListIsOverridden()
    {
        var path = TestPolicy.Reset();
        // An added trust survives a reload and appears in the saved file.
        Assert.True(EndpointPolicy.TryAddTrustedSource("peer-1", out _));
        EndpointPolicy.ReloadForTesting();
        Assert.Contains("peer-1", EndpointPolicy.TrustedSources);
        Assert.Contains("peer-1", File.ReadAllText(path));

        // While the trust list is overridden, adding fails with an error and the list stays
        // exactly the override.
        EndpointPolicy.UseRuntimeOverrides(trustedSources: ["peer-2"]);
        Assert.False(EndpointPolicy.TryAddTrustedSource("peer-3", out var error));
        Assert.NotEmpty(error);
        Assert.Equal(["peer-2"], EndpointPolicy.TrustedSources);
    }

    [Fact]
    public void AnUnreadablePolicyFileIsReadAgainAndNotWrittenOver()
    {
        var path = TestPolicy.Reset();
        // With an unparseable file, reads fall back to defaults. Setting AllowSyncDelete does not
        // throw, but the trust setter throws IOException, TryAddTrustedSource returns false, and
        // the file keeps its bytes.
        File.WriteAllText(path, "{ not json");
        Assert.False(EndpointPolicy.AllowExec);
        EndpointPolicy.AllowSyncDelete = true;
        Assert.Throws<IOException>(() => EndpointPolicy.TrustedSources = new HashSet<string> { "peer-1" });
        Assert.False(EndpointPolicy.TryAddTrustedSource("peer-1", out _));
        Assert.Equal("{ not json", File.ReadAllText(path));

        // Once the file holds valid JSON again, the next read picks it up without a reload.
        File.WriteAllText(path, "{\"AllowExec\":true}");
        Assert.True(EndpointPolicy.AllowExec);
    }
}

public class RemoteExecTargetTests
{
    [Fact]
    public void ACommandIsRefusedWhileAllowExecIsOff()
    {
        var root = TestPolicy.TempDir();
        TestPolicy.Reset(root);
        // Trusting "peer" ensures the refusal below comes from exec being off, not from an unknown
        // source.
        EndpointPolicy.UseRuntimeOverrides(trustedSources: ["peer"]);
        var transport = new RecordingTransport();
        var exec = new RemoteExecService(transport);
        var id = Guid.NewGuid().ToRelayString();
        // Handle returns true because it recognised the message. The reply is exec_error echoing
        // the request id with code "unsupported", which maps to CLI 126.
        Assert.True(exec.Handle(new JsonObject
        {
            ["type"] = "exec_start", ["request_id"] = id, ["source_id"] = "peer",
            ["argv"] = new JsonArray("touch", Path.Combine(root, "ran")), ["cwd"] = root,
        }));
        var reply = transport.Next();
        Assert.Equal("exec_error", JsonField.String(reply, "type"));
        Assert.Equal(id, JsonField.String(reply, "request_id"));
        Assert.Equal("unsupported", JsonField.String(reply, "code"));
        Assert.Equal(126, new RemoteExecResult(reply).ToCliExitCode());
        // The missing file proves the command never ran.
        Assert.False(File.Exists(Path.Combine(root, "ran")));
    }
}

public class LocalEndpointIpcTests
{
    /// <summary>
    /// Connects within 5000 ms, writes the request line, then collects reply lines until the server
    /// closes the pipe.
    /// </summary>
    internal static async Task<List<JsonObject>> Ask(string pipe, string request)
    {
        using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        await client.WriteAsync(Encoding.UTF8.GetBytes(request));
        await client.FlushAsync();
        using var reader = new StreamReader(client);
        var replies = new List<JsonObject>();
        while (await reader.ReadLineAsync() is { } line) replies.Add(JsonNode.Parse(line)!.AsObject());
        return replies;
    }

    [Fact]
    public async Task StatusAndInvalidRequestsAreAnsweredOverTheRealPipe()
    {
        TestPolicy.Reset("/srv/share");
        var pipe = "relayterm-test-" + Guid.NewGuid().ToString("N")[..8];
        // Factories returning null make the pipe report itself not connected.
        await using var ipc = new LocalEndpointIpc(() => null, () => null, () => null, pipe);
        ipc.Start();

        var status = Assert.Single(await Ask(pipe, "{\"op\":\"status\"}\n"));
        Assert.Equal("status", JsonField.String(status, "type"));
        Assert.False(JsonField.Bool(status, "connected"));
        // allowed_roots reflects the root given to TestPolicy.Reset, and the capabilities include
        // exec.v1.
        Assert.Equal("/srv/share", status["allowed_roots"]![0]!.GetValue<string>());
        Assert.Contains("exec.v1", status["capabilities"]!.AsArray().Select(c => c!.GetValue<string>()));

        async Task<string?> Code(string request) => JsonField.String(Assert.Single(await Ask(pipe, request)), "code");
        // An unknown op and an exec without argv both give invalid_request. Only a well-formed
        // exec or copy reaches not_connected, so request validation runs before the connection
        // check.
        Assert.Equal("invalid_request", await Code("{\"op\":\"launch\"}\n"));
        Assert.Equal("invalid_request", await Code("{\"op\":\"exec\",\"target_id\":\"peer\"}\n"));
        Assert.Equal("not_connected", await Code("{\"op\":\"exec\",\"target_id\":\"peer\",\"argv\":[\"ls\"]}\n"));
        Assert.Equal("not_connected", await Code("{\"op\":\"copy\",\"target_id\":\"p\",\"direction\":\"push\",\"remote_path\":\"/a\",\"local_path\":\"/b\"}\n"));
    }
}
