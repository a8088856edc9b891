/*
 * Tests the client-side services: terminal output batching, path validation, session directory
 * choice, per-folder environment variables, the admin HTTP client and settings storage. The output
 * buffer tests pass explicit now values in seconds, so timeouts and consumption times come out
 * exact. The admin tests replace the network with a handler that answers by request path. The
 * settings test points XDG_CONFIG_HOME at a temporary folder and restores it afterwards.
 */
using System.Net;
using System.Text;
using RelayTerm.Models;
using RelayTerm.Net;
using RelayTerm.Services;

namespace RelayTerm.Tests;

public class TerminalOutputBufferTests
{
    /// <summary>
    /// Chunk data travels as base64; this decodes it back to UTF-8 text for comparison.
    /// </summary>
    private static string Text(TerminalOutputBuffer.Chunk chunk) => Encoding.UTF8.GetString(Convert.FromBase64String(chunk.Data));

    [Fact]
    public void OneBatchIsInFlightAtATimeWithTheActivePtyFirst()
    {
        var buffer = new TerminalOutputBuffer();
        // Appends for the same PTY merge into one chunk. The active PTY's chunk is placed first
        // regardless of append order.
        buffer.Append(1, "one"u8.ToArray());
        buffer.Append(2, "two"u8.ToArray());
        buffer.Append(1, "+"u8.ToArray());
        var batch = buffer.Begin(7, activePtyId: 2, now: 10)!;
        Assert.Equal([2, 1], batch.Chunks.Select(c => c.PtyId));
        Assert.Equal(["two", "one+"], batch.Chunks.Select(Text));
        Assert.Equal(7, batch.Generation);

        // While a batch is unacknowledged, Begin returns null. PendingBytes still counts in-flight
        // bytes: "two" plus "one+" plus "more" is 3 + 4 + 4 = 11.
        buffer.Append(1, "more"u8.ToArray());
        Assert.Null(buffer.Begin(7, 2, 10.1));
        Assert.Equal(11, buffer.PendingBytes);
        // An ack with the wrong generation is refused. The right ack is accepted once and records
        // 10.25 − 10 = 0.25 s as 250 ms; a repeated ack is refused.
        Assert.False(buffer.Ack(batch.Token, 8, 10.2));
        Assert.True(buffer.Ack(batch.Token, 7, 10.25));
        Assert.Equal(250, buffer.LastConsumptionMilliseconds!.Value, 3);
        Assert.False(buffer.Ack(batch.Token, 7, 10.3));
        // The next batch carries only what arrived while the previous one was in flight.
        Assert.Equal("more", Text(Assert.Single(buffer.Begin(7, 2, 11)!.Chunks)));
    }

    [Fact]
    public void BatchesAreBoundedAndTheRestFollows()
    {
        var buffer = new TerminalOutputBuffer();
        // A 300 KiB append is split across batches: the first holds less, and after its ack the
        // next holds exactly the remainder.
        buffer.Append(1, new byte[300 * 1024]);
        var first = buffer.Begin(1, 1, 0)!;
        var firstBytes = Convert.FromBase64String(first.Chunks[0].Data).Length;
        Assert.True(firstBytes < 300 * 1024);
        buffer.Ack(first.Token, 1, 0);
        Assert.Equal(300 * 1024 - firstBytes, Convert.FromBase64String(buffer.Begin(1, 1, 0)!.Chunks[0].Data).Length);
    }

    [Fact]
    public void AnUnacknowledgedBatchTimesOutAndResetDropsEverything()
    {
        var buffer = new TerminalOutputBuffer();
        buffer.Append(3, "x"u8.ToArray());
        // A batch begun at 100 is not timed out at 104.9 but is at 105.
        var batch = buffer.Begin(1, 3, 100)!;
        Assert.False(buffer.TimedOut(104.9));
        Assert.True(buffer.TimedOut(105));
        buffer.Append(3, "y"u8.ToArray());
        buffer.Append(4, "z"u8.ToArray());
        // Remove drops that PTY's queued bytes, leaving 1 for the in-flight "x" and 1 for "y".
        buffer.Remove(4);
        Assert.Equal(2, buffer.PendingBytes);
        // Reset forgets the in-flight batch and all queued data. Its token no longer matches,
        // nothing can time out, and Begin has nothing to send.
        buffer.Reset();
        Assert.False(buffer.Matches(batch.Token, 1));
        Assert.False(buffer.TimedOut(200));
        Assert.Equal(0, buffer.PendingBytes);
        Assert.Null(buffer.Begin(1, 3, 200));
    }
}

public class PathValidationCoordinatorTests
{
    [Fact]
    public void OnlyTheListResultForThePendingPathResolvesIt()
    {
        var validator = new PathValidationCoordinator();
        (bool Ok, string Reason)? outcome = null;
        validator.Begin("/home/u/proj", (ok, reason) => outcome = (ok, reason));
        Assert.True(validator.HasPending);
        // A list for another path and a stat for the pending path are both ignored. Only a list
        // result for exactly the pending path resolves it, with the result's Error as the reason.
        Assert.False(validator.TryConsume(new FsResult { Op = "list", Path = "/home/u", Success = true }));
        Assert.False(validator.TryConsume(new FsResult { Op = "stat", Path = "/home/u/proj", Success = true }));
        Assert.Null(outcome);
        Assert.True(validator.TryConsume(new FsResult { Op = "list", Path = "/home/u/proj", Error = "no such directory" }));
        Assert.Equal((false, "no such directory"), outcome);
        Assert.False(validator.HasPending);

        validator.Begin("/tmp", (ok, reason) => outcome = (ok, reason));
        // Fail resolves the pending check with the given reason. Once it is resolved, a second
        // Fail leaves the first outcome in place.
        validator.Fail("连接已中断");
        Assert.Equal((false, "连接已中断"), outcome);
        validator.Fail("again");
        Assert.Equal((false, "连接已中断"), outcome);
    }
}

public class SessionDirectoryPolicyTests
{
    private static PtyInfo Pty(int id, string cwd, string client = "", string controller = "", string state = "running") =>
        new() { PtyId = id, Cwd = cwd, ClientId = client, ControllerId = controller, State = state };

    [Fact]
    public void OccupancyComparesNormalizedPathsAndCountsOnlyOthersRunningPtys()
    {
        var policy = new SessionDirectoryPolicy("/home/u", "linux", "me", "ctl-me");
        List<PtyInfo> sessions =
        [
            Pty(1, "~/proj/", client: "other"),
            Pty(2, "/home/u/mine", client: "me"),
            Pty(3, "/home/u/old", client: "other", state: "exited"),
            Pty(4, "/home/u/./legacy/../shared", controller: "ctl-me"),
        ];
        // "~/proj/" is taken against the home folder and loses its trailing slash, so another
        // client occupies "/home/u/proj". Own PTYs, exited PTYs, and PTY 4, whose path normalizes
        // to "/home/u/shared" under the matching controller id, do not count.
        Assert.True(policy.OccupiedByOthers("/home/u/proj", sessions));
        Assert.False(policy.OccupiedByOthers("/home/u/mine", sessions));
        Assert.False(policy.OccupiedByOthers("/home/u/old", sessions));
        Assert.False(policy.OccupiedByOthers("/home/u/shared", sessions));
        // A PTY with another client id is not counted as mine, even though its controller id
        // matches.
        Assert.False(policy.IsMine(Pty(5, "/", client: "other", controller: "ctl-me")));
        // ChooseDefault skips the blank entry and the occupied folder and returns the first free
        // one. When every candidate is occupied, it returns an empty result.
        Assert.Equal("/home/u/mine", policy.ChooseDefault(["", "/home/u/proj", "/home/u/mine"], sessions));
        Assert.Equal("", policy.ChooseDefault(["/home/u/proj"], sessions));
    }

    [Fact]
    public void WindowsPathsCompareWithoutCaseOrSeparatorDifferences()
    {
        var policy = new SessionDirectoryPolicy(@"C:\Users\u", "windows", "me", "");
        // A Windows drive root normalizes to an upper-case letter with a forward slash and keeps
        // its trailing slash. Comparisons ignore case and separator style.
        Assert.Equal("C:/", policy.Normalize(@"c:\"));
        Assert.True(policy.OccupiedByOthers(@"C:\Users\U\Proj", [Pty(1, "c:/users/u/proj", client: "x")]));
    }
}

public class EnvVarStoreTests
{
    [Fact]
    public void VariablesAreKeptPerMachineAndFolder()
    {
        var store = new EnvVarStore(TestPolicy.TempDir());
        // Keys are trimmed, and an entry with an empty key is dropped. Variables are stored per
        // machine id and folder, and an empty machine id loads nothing.
        store.Save("m1", "/srv/a", [new EnvVar { Key = " A ", Value = "1" }, new EnvVar { Key = "", Value = "dropped" }]);
        var loaded = Assert.Single(store.Load("m1", "/srv/a"));
        Assert.Equal(("A", "1"), (loaded.Key, loaded.Value));
        Assert.Empty(store.Load("m1", "/srv/b"));
        Assert.Empty(store.Load("m2", "/srv/a"));
        Assert.Empty(store.Load("", "/srv/a"));
        store.Delete("m1", "/srv/a");
        Assert.Empty(store.Load("m1", "/srv/a"));
    }
}

public class AdminApiClientTests
{
    private sealed class FakeAdmin(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Answers every request synchronously through the supplied function, so no network is
        /// touched.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answer(request));
    }

    private static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task LoginThenAgentsAreDeduplicatedAndLabelledFromTheirPayload()
    {
        string? auth = null;
        using var admin = new AdminApiClient(new FakeAdmin(request =>
        {
            // Login returns a token. Every other request records its Authorization header and
            // receives the agent list.
            if (request.RequestUri!.AbsolutePath == "/admin/login")
                return Json("{\"token\":\"t1\",\"username\":\"alice\",\"role\":\"admin\"}");
            auth = request.Headers.Authorization?.ToString();
            return Json("""
                [{"machine_id":"m1","code":"111111","payload":"{\"name\":\"Old\"}","cpu":1.5},
                 {"machine_id":"m2","code":"222222","os":"linux","controllers":["bob"],"controller_count":1},
                 {"machine_id":"m1","code":"333333","payload":"{\"name\":\"My box\"}"}]
                """);
        }));
        // Fetching agents before any login throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.FetchAgentsAsync());
        Assert.Equal((true, ""), await admin.LoginAsync("relay.test", 8080, "alice", "pw"));
        Assert.Equal(("alice", "admin"), (admin.CurrentUsername, admin.CurrentRole));
        var hosts = await admin.FetchAgentsAsync();
        Assert.Equal("Bearer t1", auth);
        // For a repeated machine id the later entry is kept (code 333333). A name inside the
        // payload becomes the display name; without one, the code is shown.
        Assert.Equal(["222222", "My box"], hosts.Select(h => h.DisplayName));
        Assert.Equal(["bob"], hosts[0].Controllers);
        Assert.Equal("333333", hosts[1].Code);
    }

    [Fact]
    public async Task AWrongPasswordFailsAndAnExpiredTokenLogsOut()
    {
        var accept = true;
        using var admin = new AdminApiClient(new FakeAdmin(request =>
            request.RequestUri!.AbsolutePath == "/admin/login"
                ? accept ? Json("{\"token\":\"t\"}") : Json("{\"error\":\"bad password\"}", HttpStatusCode.Unauthorized)
                : Json("{}", HttpStatusCode.Unauthorized)));
        // accept is read inside the handler on each request, so changing it alters the answer to
        // the next login.
        accept = false;
        var (ok, message) = await admin.LoginAsync("relay.test", 8080, "alice", "wrong");
        Assert.False(ok);
        // A rejected login puts the HTTP status at the start of its message and leaves the client
        // logged out.
        Assert.StartsWith("HTTP 401", message);
        Assert.False(admin.IsLoggedIn);

        accept = true;
        Assert.True((await admin.LoginAsync("relay.test", 8080, "alice", "pw")).Success);
        // A 401 on the agent fetch throws and also clears the login.
        await Assert.ThrowsAsync<HttpRequestException>(() => admin.FetchAgentsAsync());
        Assert.False(admin.IsLoggedIn);
    }
}

public class AppSettingsTests
{
    [Fact]
    public void TheRememberedPasswordIsNotWrittenInPlainText()
    {
        var config = Directory.CreateTempSubdirectory("relayterm-config-").FullName;
        var before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            var settings = AppSettings.Load();
            settings.LastUsername = "alice";
            settings.LastPassword = "secret-pw";
            settings.Save();
            // The file lands under the redirected config folder. The username must be readable
            // there, but the password text must not appear.
            var text = File.ReadAllText(Path.Combine(config, "RelayTerm", "settings.json"));
            Assert.Contains("alice", text);
            Assert.DoesNotContain("secret-pw", text);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before); }
    }
}
