/*
 * Integration tests that run a Relay in-process on loopback and connect ConnectionManager clients
 * to it. They cover pairing, the controller limit and takeover, pty lifecycle and folder clashes,
 * folder listing, agent presence, automatic recovery, latency probes and the admin API.
 * InitializeAsync gives every test a fresh relay. Every relay and connection a test creates goes
 * into _owned, so DisposeAsync can close them newest first. Each client gets a Recorder before it
 * connects, and the test blocks on named events with Wait, optionally filtered by a predicate over
 * the event's arguments, which Wait returns.
 */
using RelayStub;
using RelayTerm.Net;
using RelayTerm.Services;

namespace RelayTerm.Tests;

public sealed class ConnectionTests : IAsyncLifetime
{
    /// <summary>
    /// Holds the relays and connections in creation order, so disposal can close the connections
    /// before the relay they talk to.
    /// </summary>
    private readonly List<IAsyncDisposable> _owned = [];
    /// <summary>
    /// Used as the relay's HomeDir; tests build folders inside it and expect the paired agent to
    /// report it back.
    /// </summary>
    private readonly string _home = TestPolicy.TempDir();
    private Relay _relay = null!;

    /// <summary>
    /// A limit of two lets the two-controller tests pair both clients without triggering a
    /// takeover.
    /// </summary>
    public Task InitializeAsync() => StartRelay(2);

    /// <summary>
    /// Replaces _relay, but the previous relay stays in _owned and is still disposed at the end.
    /// Ports are passed as 0 and the real ones are read back from Port and AdminPort, so no test
    /// hard-codes a port.
    /// </summary>
    private Task StartRelay(int limit)
    {
        _relay = new Relay(new RelayOptions { Port = 0, AdminPort = 0, HomeDir = _home, ControllerLimit = limit, Name = "My box" });
        _relay.Start();
        _owned.Add(_relay);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // Uses Enumerable.Reverse on purpose: List<T>.Reverse() reverses in place and returns
        // void, so it cannot feed a foreach.
        foreach (var owned in Enumerable.Reverse(_owned)) await owned.DisposeAsync();
    }

    /// <summary>
    /// Returns without waiting for pairing, so callers can observe PairFailed or a controller-list
    /// offer. The Recorder is attached before ConnectAndPairAsync so no early event is missed. The
    /// default code matches the code the relay reports in the pairing test.
    /// </summary>
    private async Task<(ConnectionManager Conn, Recorder Events)> Connect(string nickname, string code = "123456", bool recovery = false)
    {
        var conn = new ConnectionManager { ClientId = Guid.NewGuid().ToString(), DirectedPtyRouting = true, AutomaticRecovery = recovery };
        _owned.Add(conn);
        var events = new Recorder(conn);
        await conn.ConnectAndPairAsync("127.0.0.1", _relay.Port, code, nickname);
        return (conn, events);
    }

    /// <summary>
    /// Waits for Paired and then the first PtyListReceived, so each test starts from a settled
    /// session before acting.
    /// </summary>
    private async Task<(ConnectionManager Conn, Recorder Events)> Paired(string nickname, bool recovery = false)
    {
        var (conn, events) = await Connect(nickname, recovery: recovery);
        events.Wait("Paired");
        events.Wait("PtyListReceived");
        return (conn, events);
    }

    [Fact]
    public async Task PairingReportsTheAgentAndAWrongCodeFails()
    {
        var (conn, events) = await Connect("alice");
        var info = (PairedInfo)events.Wait("Paired")[0]!;
        // The agent must report the relay's machine id, the pairing code, the relay's home folder
        // and "linux" as its OS.
        Assert.Equal((_relay.MachineId, "123456", _home, "linux"), (info.MachineId, info.Code, info.HomeDir, info.Os));
        Assert.Equal(ConnectionManager.State.Paired, conn.CurrentState);
        Assert.True(conn.IsAgentAlive);
        Assert.NotEmpty(conn.ControllerId);
        events.Wait("PtyListReceived");

        // A wrong code must end in PairFailed carrying the expected message, with the client back
        // in Disconnected rather than left half-paired.
        var (wrong, wrongEvents) = await Connect("mallory", code: "000000");
        Assert.Contains("配对码无效", (string)wrongEvents.Wait("PairFailed")[0]!);
        Assert.Equal(ConnectionManager.State.Disconnected, wrong.CurrentState);
    }

    [Fact]
    public async Task PastTheControllerLimitATakeoverKicksTheChosenController()
    {
        // With a limit of one, the second client is not paired; it receives the current
        // controllers followed by two counts, both 1 here.
        await StartRelay(1);
        var (first, firstEvents) = await Paired("alice");
        var (second, secondEvents) = await Connect("bob");
        var offer = secondEvents.Wait("ControllerListReceived");
        var listed = Assert.Single((List<RelayControllerInfo>)offer[0]!);
        Assert.Equal((first.ControllerId, "alice", 1, 1), (listed.Id, listed.Nickname, (int)offer[1]!, (int)offer[2]!));

        // Takeover names the controller to remove. That controller sees Kicked with reason
        // "takeover" and the newcomer's nickname, and drops to Disconnected while the newcomer
        // pairs.
        await second.TakeoverAsync(listed.Id);
        Assert.Equal(["takeover", "bob"], firstEvents.Wait("Kicked"));
        secondEvents.Wait("Paired");
        Assert.Equal(ConnectionManager.State.Disconnected, first.CurrentState);
        Assert.Equal(ConnectionManager.State.Paired, second.CurrentState);
    }

    [Fact]
    public async Task APtyRunsTypedCommandsInItsFolderIsListedAsThisClientsAndCloses()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_home, "proj")).FullName;
        var (conn, events) = await Paired("alice");
        // The pty id is chosen by the client; the list must tie it to this client's ClientId and
        // ControllerId, the requested cwd and state "running".
        await conn.CreatePtyAsync(1, 80, 24, folder);
        var listed = (List<PtyInfo>)events.Wait("PtyListReceived", a => ((List<PtyInfo>)a[0]!).Count == 1)[0]!;
        Assert.Equal((1, conn.ClientId, conn.ControllerId, folder, "running"),
            (listed[0].PtyId, listed[0].ClientId, listed[0].ControllerId, listed[0].Cwd, listed[0].State));

        // Shell arithmetic proves a real shell ran the line: $((40+2)) prints "sum-42". Each wait
        // filters on text because output may arrive in several chunks.
        await conn.ExecCommandAsync(1, "echo sum-$((40+2)) && pwd");
        events.Wait("PtyOutput", a => ((string)a[1]!).Contains("sum-42"));
        // stty size prints rows before columns, so 80x24 shows as "24 80", and after the resize to
        // 132 columns by 40 rows it shows as "40 132".
        await conn.ExecCommandAsync(1, "stty size");
        events.Wait("PtyOutput", a => ((string)a[1]!).Contains("24 80"));
        await conn.SendResizeAsync(1, 132, 40);
        await conn.ExecCommandAsync(1, "stty size");
        events.Wait("PtyOutput", a => ((string)a[1]!).Contains("40 132"));
        // Typing exit 3 ends the shell; PtyExited carries the pty id and exit status, and the list
        // then empties.
        await conn.SendInputAsync(1, "exit 3\n");
        Assert.Equal([1, 3], events.Wait("PtyExited"));
        events.Wait("PtyListReceived", a => ((List<PtyInfo>)a[0]!).Count == 0);

        await conn.CreatePtyAsync(2, 80, 24, folder);
        events.Wait("PtyListReceived", a => ((List<PtyInfo>)a[0]!).Count == 1);
        // Closing from the client side still raises PtyExited for pty 2.
        await conn.ClosePtyAsync(2);
        Assert.Equal(2, events.Wait("PtyExited")[0]);
    }

    [Fact]
    public async Task AnotherControllersPtyInTheSameFolderEndsWithMinusOneOnTakeover()
    {
        var (alice, aliceEvents) = await Paired("alice");
        var (bob, bobEvents) = await Paired("bob");
        await alice.CreatePtyAsync(1, 80, 24, _home);
        bobEvents.Wait("PtyListReceived", a => ((List<PtyInfo>)a[0]!).Any(p => p.ClientId == alice.ClientId));
        // Bob opening a pty in the folder where alice already has one ends alice's pty with -1,
        // and bob's list then holds only his pty 7.
        await bob.CreatePtyAsync(7, 80, 24, _home);
        Assert.Equal([1, -1], aliceEvents.Wait("PtyExited"));
        var list = (List<PtyInfo>)bobEvents.Wait("PtyListReceived", a => ((List<PtyInfo>)a[0]!).Count == 1)[0]!;
        Assert.Equal((7, bob.ClientId), (list[0].PtyId, list[0].ClientId));
        // Seen from alice's ids, bob's listed pty makes the home folder occupied by another
        // controller.
        Assert.True(new SessionDirectoryPolicy(_home, "linux", alice.ClientId, alice.ControllerId).OccupiedByOthers(_home, list));
    }

    [Fact]
    public async Task AFolderIsListedAndAMissingOneFails()
    {
        Directory.CreateDirectory(Path.Combine(_home, "src"));
        File.WriteAllText(Path.Combine(_home, "notes.txt"), "x");
        var (conn, events) = await Paired("alice");
        // "~" resolves to the agent's home. SendFsOp returns true once the request is sent.
        // Entries come back in name order, each with its full path.
        Assert.True(conn.SendFsOp("list", "~"));
        var result = (FsResult)events.Wait("FsResultReceived")[0]!;
        Assert.Equal(("list", "~", true), (result.Op, result.Path, result.Success));
        Assert.Equal([("notes.txt", false), ("src", true)], result.Entries.Select(e => (e.Name, e.IsDirectory)));
        Assert.Equal(Path.Combine(_home, "src"), result.Entries[1].Path);

        // A missing folder still produces FsResultReceived, but with Success false and a non-empty
        // Error.
        Assert.True(conn.SendFsOp("list", Path.Combine(_home, "missing")));
        var missing = (FsResult)events.Wait("FsResultReceived")[0]!;
        Assert.False(missing.Success);
        Assert.NotEmpty(missing.Error);
    }

    [Fact]
    public async Task TheAgentGoesOfflineAndComesBackOnline()
    {
        var (conn, events) = await Paired("alice");
        // Taking the agent offline yields AgentOffline with reason "stream_closed". While offline,
        // SendFsOp refuses and returns false.
        _relay.SetAgentOnline(false);
        Assert.Equal("stream_closed", events.Wait("AgentOffline")[0]);
        Assert.False(conn.IsAgentAlive);
        Assert.False(conn.SendFsOp("list", "~"));
        // Back online, the client gets AgentOnline with the machine id and then a fresh pty list.
        _relay.SetAgentOnline(true);
        Assert.Equal(_relay.MachineId, events.Wait("AgentOnline")[0]);
        events.Wait("PtyListReceived");
        Assert.True(conn.IsAgentAlive);
    }

    [Fact]
    public async Task ADroppedConnectionRecoversAndPairsAgain()
    {
        // Generation must grow by exactly one when recovery re-pairs after the drop. The
        // RecoveryScheduled arguments are both 1 for this first drop.
        var (conn, events) = await Paired("alice", recovery: true);
        var generation = conn.Generation;
        _relay.DropControllers();
        events.Wait("Disconnected");
        Assert.Equal([1, 1], events.Wait("RecoveryScheduled"));
        events.Wait("Paired");
        events.Wait("PtyListReceived");
        Assert.Equal(generation + 1, conn.Generation);
        Assert.False(conn.IsRecovering);

        // A client-reported failure forces a disconnect carrying that reason, and recovery pairs
        // again on its own.
        conn.ReportClientFailure("backlog");
        Assert.Equal("backlog", events.Wait("Disconnected")[0]);
        events.Wait("Paired");
    }

    [Fact]
    public async Task LatencyProbesToTheRelayAndThroughTheAgentAreBothAnswered()
    {
        var (_, events) = await Paired("alice");
        // RTTUpdated fires repeatedly; the test waits for a sample where every probe is fresh,
        // then expects all three statuses to be "ok".
        var rtt = (RTTMeasurements)events.Wait("RTTUpdated", a => ((RTTMeasurements)a[0]!).AllFresh)[0]!;
        Assert.Equal(("ok", "ok", "ok"), (rtt.Server.Status, rtt.Agent.Status, rtt.Total.Status));
    }

    [Fact]
    public async Task TheAdminApiLogsInAndListsTheAgentByItsChosenName()
    {
        using var admin = new AdminApiClient();
        // A wrong password returns false with the HTTP status and response body passed through
        // verbatim. A right one returns true with an empty message.
        Assert.Equal((false, "HTTP 401: {\"error\":\"用户名或密码错误\"}"), await admin.LoginAsync("127.0.0.1", _relay.AdminPort, "admin", "wrong"));
        Assert.Equal((true, ""), await admin.LoginAsync("127.0.0.1", _relay.AdminPort, "admin", "admin"));
        await Paired("alice");
        // The single agent must be listed under the Name given in RelayOptions, with one
        // controller, alice, by nickname.
        var host = Assert.Single(await admin.FetchAgentsAsync());
        Assert.Equal(("My box", _relay.MachineId, "123456", 1), (host.DisplayName, host.MachineId, host.Code, host.ControllerCount));
        Assert.Equal(["alice"], host.Controllers);
    }
}
