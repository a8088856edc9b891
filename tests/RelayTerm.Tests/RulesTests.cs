/*
 * Exercises the rule helpers of the remote layer: path containment and normalization, the sync
 * planner and exclude patterns, the binary and JSON wire formats, the transfer and RTT monitors,
 * and endpoint consent. Most tests feed fixed inputs and compare exact outputs. The RTT tests pass
 * the monitor a lambda that reads a local, so time moves only when the test changes that local.
 * The consent tests first point the process-wide EndpointPolicy at a fresh file through
 * TestPolicy, because trusted sources persist between calls.
 */
using System.Text.Json.Nodes;
using RelayTerm.Net;
using RelayTerm.Remote;
using static RelayTerm.Remote.SafePath;

namespace RelayTerm.Tests;

public class SafePathTests
{
    [Fact]
    public void RootsContainWholeComponentsAndDotDotIsRefused()
    {
        // A root matches only on whole path components, so "/home/al" does not contain
        // "/home/alice/x".
        Assert.Null(ContainingRoot("/home/alice/x", ["/home/al"], PathStyle.Posix));
        // Duplicate separators, "." segments and a trailing slash on the root are ignored, and
        // "/srv" is passed over because it does not contain the path. The root comes back without
        // its trailing slash.
        Assert.Equal("/home/al", ContainingRoot("/home/al//./x", ["/srv", "/home/al/"], PathStyle.Posix));
        // ".." is never resolved: ContainingRoot yields null and Normalize throws. TryNormalize
        // returns null rather than throwing for a relative path.
        Assert.Null(ContainingRoot("/home/al/../etc", ["/home/al"], PathStyle.Posix));
        Assert.Throws<RemoteProtocolException>(() => Normalize("/a/../b", PathStyle.Posix));
        Assert.Null(TryNormalize("relative/x", PathStyle.Posix));
        Assert.Equal("/a/b", Normalize("/a//./b/", PathStyle.Posix));
    }

    [Fact]
    public void WindowsPathsFoldCaseAndSeparatorsAndRelativePartsRoundTrip()
    {
        // A drive-letter prefix marks a Windows path even when the letter is lower case.
        Assert.Equal(PathStyle.Windows, DetectStyle(@"c:\data"));
        // Windows comparison ignores case and accepts both separators. The root is returned in the
        // spelling it had in the list.
        Assert.Equal(@"C:\data", ContainingRoot(@"c:/Data\x", [@"C:\data"], PathStyle.Windows));
        // RelativeToRoot yields forward slashes, and JoinRelative turns them back into backslashes
        // on the root as given.
        Assert.Equal("a/b", RelativeToRoot(@"C:\Data", @"c:\data\a\b", PathStyle.Windows));
        Assert.Equal(@"C:\Data\a\b", JoinRelative(@"C:\Data", "a/b", PathStyle.Windows));
        // A segment carrying a drive colon is refused when joining, and a path outside the root is
        // refused when making it relative.
        Assert.Throws<RemoteProtocolException>(() => JoinRelative(@"C:\Data", @"x\C:y", PathStyle.Windows));
        Assert.Throws<RemoteProtocolException>(() => RelativeToRoot("/srv/a", "/srv/b/c", PathStyle.Posix));
    }
}

public class SyncRulesTests
{
    /// <summary>
    /// Fixture builders: a file defaults to size 1, mtime 1 and no digest, and a folder has size
    /// and mtime 0. Each kind carries its own fixed mode value.
    /// </summary>
    private static SyncEntry File(string path, ulong size = 1, long mtime = 1, string? sha = null) => new(path, false, size, mtime, 420, sha);
    private static SyncEntry Dir(string path) => new(path, true, 0, 0, 493, null);

    [Fact]
    public void ThePlanCopiesChangedFilesReportsConflictsAndDeletesLeavesFirst()
    {
        // Traced plan: "a" and "a/same" match and are skipped. "grown" differs in size, "touched"
        // in mtime, and "new" is absent from the target, so those three transfer in source order.
        // "clash" is a file on one side and a folder on the other.
        List<SyncEntry> source = [Dir("a"), File("a/same"), File("grown", size: 2), File("touched", mtime: 2), File("clash"), File("new")];
        List<SyncEntry> target = [Dir("a"), File("a/same"), File("grown"), File("touched"), Dir("clash"), Dir("old"), Dir("old/deep"), File("old/deep/f")];
        var plan = SyncCompare.Build(source, target, checksum: false, delete: true);
        Assert.Equal(["grown", "touched", "new"], plan.Transfers.Select(e => e.Path));
        Assert.Equal(["clash"], plan.TypeConflicts);
        // Target-only entries are deleted deepest first, so a folder goes only after its contents.
        // With delete off, the list stays empty.
        Assert.Equal(["old/deep/f", "old/deep", "old"], plan.Deletions);
        Assert.Empty(SyncCompare.Build(source, target, false, delete: false).Deletions);

        // With checksum on, equal digests win over a differing mtime, so x is skipped. A differing
        // digest (y) or a missing one (z) forces a transfer.
        var sha = new string('a', 64);
        var byDigest = SyncCompare.Build([File("x", sha: sha), File("y", sha: sha), File("z")], [File("x", mtime: 9, sha: sha), File("y", sha: new string('b', 64)), File("z")], checksum: true, delete: false);
        Assert.Equal(["y", "z"], byDigest.Transfers.Select(e => e.Path));
    }

    [Fact]
    public void ExcludePatternsMatchByNameAnchorAndFolderOnly()
    {
        // The pattern forms checked below: a bare glob matches a name at any depth, a leading
        // slash anchors to the root, and a trailing slash matches folders only. "**" spans any
        // number of segments, and "?" stands for exactly one character.
        var exclude = SyncExclude.Parse(["*.log", "/build/", "cache/**", "?.tmp"]);
        Assert.True(exclude.IsExcluded("deep/er/app.log", false));
        Assert.True(exclude.IsExcluded("build", true));
        Assert.False(exclude.IsExcluded("build", false));
        Assert.False(exclude.IsExcluded("src/build", true));
        Assert.True(exclude.IsExcluded("x/cache/y/z", false));
        Assert.True(exclude.IsExcluded("a.tmp", false));
        Assert.False(exclude.IsExcluded("ab.tmp", false));
        // A pattern that is only "/", a list of 65 patterns and a relative path with ".." are all
        // refused with code "invalid_request".
        Assert.Equal("invalid_request", Assert.Throws<SyncFailure>(() => SyncExclude.Parse(["/"])).Code);
        Assert.Equal("invalid_request", Assert.Throws<SyncFailure>(() => SyncExclude.Parse(Enumerable.Repeat("a", 65))).Code);
        Assert.Equal("invalid_request", Assert.Throws<SyncFailure>(() => SyncEntry.ValidateRelativePath("a/../b")).Code);
    }
}

public class WireFormatTests
{
    [Fact]
    public void RtdsHeadersRoundTripAndMalformedOnesAreRefused()
    {
        // Encode then Decode must give back an equal header, and a request id survives a trip
        // through its relay string form.
        var header = new RtdsHeader(Guid.NewGuid(), RtdsDirection.TargetToSource, 12345);
        var bytes = header.Encode();
        Assert.Equal(header, RtdsHeader.Decode(bytes));
        Assert.Equal(header.RequestId.ToRelayString(), RelayUuid.Parse(header.RequestId.ToRelayString())!.Value.ToRelayString());

        // With copies the valid encoding and changes one byte, so each bad case differs from a
        // good header in a single place. An all-zero buffer is refused as well.
        byte[] With(int index, byte value) { var copy = (byte[])bytes.Clone(); copy[index] = value; return copy; }
        foreach (var bad in new[] { With(0, (byte)'X'), With(6, 3), With(31, 1), With(35, 2), new byte[48] })
            Assert.Equal(RemoteProtocolErrorKind.InvalidDataStream, Assert.Throws<RemoteProtocolException>(() => RtdsHeader.Decode(bad)).Kind);
        // Parse returns null for the upper-case rendering of a Guid, so the relay string form is
        // case-sensitive.
        Assert.Null(RelayUuid.Parse(header.RequestId.ToString().ToUpperInvariant()));
    }

    [Fact]
    public void ControlFramesAreSingleObjectsWithinTheLimitAndIntegersAreExact()
    {
        // Every encoded frame ends in a newline byte. A field holding 524288 characters exceeds
        // the frame limit, so Encode throws.
        Assert.Equal((byte)'\n', ControlJson.Encode(new JsonObject { ["type"] = "x" })[^1]);
        Assert.Throws<RemoteProtocolException>(() => ControlJson.Encode(new JsonObject { ["data"] = new string('a', 524288) }));
        // TryDecode accepts only a JSON object, so a top-level array fails.
        Assert.False(ControlJson.TryDecode("[1]"u8, out _));
        var frame = JsonNode.Parse("""{"a":1.0,"b":1.5,"c":true,"d":"1","e":-1}""")!.AsObject();
        // Integer accepts a number with no fractional part, so 1.0 gives 1. It yields null for
        // 1.5, a boolean or a numeric string. UInt64 yields null for a negative value.
        Assert.Equal([1L, null, null, null, -1L], new[] { "a", "b", "c", "d", "e" }.Select(k => JsonField.Integer(frame, k)));
        Assert.Null(JsonField.UInt64(frame, "e"));
    }
}

public class TransferMonitorTests
{
    [Fact]
    public void RowsGoLiveThenToHistoryWithTheirOutcome()
    {
        var monitor = new TransferMonitor();
        var changes = 0;
        // Six records raise Changed only four times. The second end for a is one that changes
        // nothing, since a keeps its first code.
        monitor.Changed += _ => changes++;
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        monitor.Record(new TransferActivity(a, TransferPhase.Started, Kind: "file", Direction: "push", Total: 10));
        monitor.Record(new TransferActivity(a, TransferPhase.Progress, Bytes: 4));
        // Percent is Bytes over Total times 100: 4 of 10 gives 40.
        Assert.Equal((4UL, 10UL, 40d, 1), (monitor.Rows()[0].Bytes, monitor.Rows()[0].Total, monitor.Rows()[0].Percent, monitor.ActiveCount));
        monitor.Record(new TransferActivity(b, TransferPhase.Progress, Bytes: 1));
        monitor.Record(new TransferActivity(a, TransferPhase.Ended, Code: "file_complete"));
        monitor.Record(new TransferActivity(a, TransferPhase.Ended, Code: "cancelled"));
        monitor.Record(new TransferActivity(b, TransferPhase.Refused, Origin: TransferOrigin.Remote, Code: "permission_denied"));
        // History lists the newest row first. b is recorded as failed even though it never had a
        // Started phase.
        Assert.Equal([("failed", "permission_denied"), ("done", "file_complete")], monitor.Rows().Select(r => (r.State, r.Code)));
        Assert.Equal(4, changes);

        // Sixty more refusals overflow history, which stays capped at MaxHistory rows. Clear then
        // empties it.
        for (var i = 0; i < 60; i++) monitor.Record(new TransferActivity(Guid.NewGuid(), TransferPhase.Refused));
        Assert.Equal(TransferMonitor.MaxHistory, monitor.Rows().Count);
        monitor.Clear();
        Assert.Empty(monitor.Rows());
    }
}

public class RTTMonitorTests
{
    [Fact]
    public void ServerSamplesGoStaleAndAnUnansweredProbeTimesOut()
    {
        // now is the fake clock in seconds, read through the lambda, so elapsed time is exact.
        var now = 0.0;
        var rtt = new RTTMonitor(() => now);
        var ping = rtt.ServerPing();
        now += 0.25;
        // A reply 0.25 s after its ping yields 250 ms. The same ping answered a second time yields
        // null.
        Assert.Equal(250, rtt.ReceiveServer(ping));
        Assert.Null(rtt.ReceiveServer(ping));
        Assert.Equal(("ok", 250L), (rtt.Snapshot().Server.Status, rtt.Snapshot().Server.Milliseconds!.Value));
        // After 1.5 s with no newer sample, the last sample reads "stale". A ping left unanswered
        // for 6 s reads "timeout" and sets HasTimeout.
        now += 1.5;
        Assert.Equal("stale", rtt.Snapshot().Server.Status);
        rtt.ServerPing();
        now += 6;
        Assert.Equal("timeout", rtt.Snapshot().Server.Status);
        Assert.True(rtt.Snapshot().HasTimeout);
    }

    [Fact]
    public void AgentSamplesRideOnTheEndToEndProbeAndOfflineStopsThem()
    {
        var now = 0.0;
        var rtt = new RTTMonitor(() => now);
        // The reply must echo the ProbeId of the probe that AgentPing returned.
        var probe = rtt.AgentPing()!;
        now += 0.02;
        Assert.True(rtt.ReceiveAgent(new RelayMessage { ProbeId = probe.ProbeId, RttVer = 1, AgentRttStatus = "ok", AgentRttMs = 7, AgentRttAgeMs = 2000 }));
        var snapshot = rtt.Snapshot();
        // Agent reports the agent's own 7 ms, and Total is the 20 ms measured here from probe to
        // reply. The agent age is its reported 2000 ms plus those 20 ms.
        Assert.Equal(("ok", 7L, "ok", 20L), (snapshot.Agent.Status, snapshot.Agent.Milliseconds!.Value, snapshot.Total.Status, snapshot.Total.Milliseconds!.Value));
        Assert.Equal(2020, snapshot.Agent.AgeMilliseconds);

        var old = rtt.AgentPing()!;
        // A reply with RttVer 2 is accepted but marks the agent figure "unsupported". A reply
        // carrying an unknown ProbeId is refused.
        Assert.True(rtt.ReceiveAgent(new RelayMessage { ProbeId = old.ProbeId, RttVer = 2 }));
        Assert.Equal("unsupported", rtt.Snapshot().Agent.Status);
        Assert.False(rtt.ReceiveAgent(new RelayMessage { ProbeId = "unknown", RttVer = 1 }));

        // Once offline, AgentPing returns null, and both Agent and Total read "offline".
        rtt.SetAgentOffline(true);
        Assert.Null(rtt.AgentPing());
        Assert.Equal(("offline", "offline"), (rtt.Snapshot().Agent.Status, rtt.Snapshot().Total.Status));
    }
}

public class EndpointConsentTests
{
    [Fact]
    public async Task CallersForOneSourceShareOnePromptAndItsTrustIsSaved()
    {
        TestPolicy.Reset();
        var consent = new EndpointConsent();
        var answer = new TaskCompletionSource<bool>();
        var prompts = 0;
        consent.PromptAsync = (_, _) => { Interlocked.Increment(ref prompts); return answer.Task; };
        // Both calls start before the prompt is answered, so the second joins the first's pending
        // prompt and one prompt serves both.
        var first = consent.EnsureTrustedAsync("peer", "a", default);
        var second = consent.EnsureTrustedAsync("peer", "b", default);
        answer.SetResult(true);
        Assert.All(await Task.WhenAll(first, second), r => Assert.True(r.Trusted));
        Assert.Equal(1, prompts);
        // Accepted trust is saved in EndpointPolicy.TrustedSources, so a later call for the same
        // source is trusted without a prompt. An empty source name comes back untrusted.
        Assert.Contains("peer", EndpointPolicy.TrustedSources);
        Assert.True((await consent.EnsureTrustedAsync("peer", "c", default)).Trusted);
        Assert.Equal(1, prompts);
        Assert.False((await consent.EnsureTrustedAsync("", "d", default)).Trusted);
    }

    [Fact]
    public async Task WithdrawingTheLastWaiterCancelsThePromptAndTrustsNothing()
    {
        TestPolicy.Reset();
        var consent = new EndpointConsent();
        var withdrawn = new TaskCompletionSource();
        // This prompt finishes only when cancelled; withdrawn records that its token fired.
        consent.PromptAsync = async (_, ct) =>
        {
            ct.Register(() => withdrawn.TrySetResult());
            await Task.Delay(Timeout.Infinite, ct);
            return true;
        };
        using var cancel = new CancellationTokenSource();
        var waiting = consent.EnsureTrustedAsync("peer", "a", cancel.Token);
        // Cancelling the only waiter must also cancel the prompt's token, leave no waiters pending
        // for the source and save no trust.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
        await withdrawn.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(0, consent.PendingWaiterCountForTesting("peer"));
        Assert.DoesNotContain("peer", EndpointPolicy.TrustedSources);
    }
}
