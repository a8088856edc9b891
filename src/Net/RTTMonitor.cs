/*
 * Tracks three independent round-trip measurements for a relay connection and turns them into
 * display metrics. Callers send the messages from ServerPing and AgentPing, pass the replies to
 * ReceiveServer and ReceiveAgent, and read the current state through Snapshot. Every public method
 * locks one gate object. Each probed path keeps its own Lane of in-flight probes keyed by an id.
 * The agent's own heartbeat figure arrives inside end-to-end replies and is aged against the
 * injectable clock.
 */
using System.Diagnostics;

namespace RelayTerm.Net;

public sealed record RTTMetric(
    long? Milliseconds = null,
    string Status = "pending",
    long? AgeMilliseconds = null)
{
    /// <summary>
    /// Appends the sample age in whole seconds once it reaches one second, so an age of 2500 ms
    /// shows as 2s; younger or non-ok samples show plain Text.
    /// </summary>
    public string SampledText => Status == "ok" && AgeMilliseconds is >= 1000 ? $"{Text}（约 {AgeMilliseconds / 1000}s 前）" : Text;
    /// <summary>
    /// Only an ok status with a value prints milliseconds; pending and any unrecognised status fall
    /// to the measuring label.
    /// </summary>
    public string Text => Status == "ok" && Milliseconds is { } value ? $"{value}ms" : Status switch
    {
        "timeout" => "超时",
        "stale" => "已过期",
        "offline" => "离线",
        "unsupported" => "未支持",
        _ => "测量中"
    };
}
public sealed record RTTMeasurements(RTTMetric Server, RTTMetric Agent, RTTMetric Total)
{
    public string Text => $"中继 {Server.Text} · Agent {Agent.SampledText} · 全程回显 {Total.Text}";
    public string Explanation =>
        "三项独立采样，不能直接相加。\n" +
        "中继：Controller↔Server，最近回复距今 " + Age(Server) + "。\n" +
        "Agent：Agent↔Server 最近心跳，保守样本年龄 " + Age(Agent) + "，并非本次全程探针的同步分段；15 秒失效。\n" +
        "全程回显：经 Server 到 Agent 控制循环，最近回复距今 " + Age(Total) + "；包含发送/转发/处理排队，不含 shell 执行及终端渲染。";
    /// <summary>
    /// Formats age in seconds to one decimal, so 2300 ms becomes 2.3s; a null age gives the
    /// no-sample label.
    /// </summary>
    static string Age(RTTMetric metric) => metric.AgeMilliseconds is { } age ? $"约 {age/1000.0:F1}s" : "无有效样本";
    public bool AllFresh => new[] { Server, Agent, Total }.All(m => m.Status == "ok");
    public bool HasTimeout => new[] { Server, Agent, Total }.Any(m => m.Status == "timeout");
    /// <summary>
    /// Missing values count as zero, so this is 0 when no metric has a value.
    /// </summary>
    public long Maximum => new[] { Server, Agent, Total }.Max(m => m.Milliseconds ?? 0);
}

/// <summary>
/// Three independently sampled metrics: control WebSocket RTT, agent control RTT
/// and an end-to-end hidden no-op through server + agent control loops.
/// They are intentionally not summed or described as one sequential segment.
/// </summary>
public sealed class RTTMonitor
{
    /// <summary>
    /// The clock returns seconds as a double, and every lane threshold below is in these seconds.
    /// </summary>
    public RTTMonitor(Func<double>? now = null)
        => _now = now ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);

    public void Reset()
    {
        lock (_gate)
        {
            _server = new Lane();
            _total = new Lane();
            _remote = new RTTMetric();
            _remoteSampleTime = null;
            _offline = false;
        }
    }

    /// <summary>
    /// Keeps the server lane, since only the agent path changes; while the flag is set, AgentPing
    /// issues nothing and Snapshot reports agent and end-to-end as offline.
    /// </summary>
    public void SetAgentOffline(bool value)
    {
        lock (_gate)
        {
            _offline = value;
            _total = new Lane(); // the end-to-end control path itself is now lost
            _remote = new RTTMetric();
            _remoteSampleTime = null;
        }
    }

    public RelayMessage ServerPing()
    {
        lock (_gate)
        {
            // Forces strictly increasing timestamps even within one millisecond or after a
            // wall-clock step back, because the timestamp string is the probe id matched against
            // the echoed Ts.
            _lastTimestamp = Math.Max(
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                _lastTimestamp + 1);
            _server.Begin(_lastTimestamp.ToString(), _now());
            return new RelayMessage { Type = "latency_ping", Ts = _lastTimestamp };
        }
    }

    public RelayMessage? AgentPing()
    {
        lock (_gate)
        {
            if (_offline) return null;
            var probe = Guid.NewGuid().ToString("D");
            _total.Begin(probe, _now());
            return new RelayMessage { Type = "e2e_ping", ProbeId = probe };
        }
    }

    public long? ReceiveServer(RelayMessage message)
    {
        lock (_gate)
            return message.Ts is { } timestamp ? _server.Complete(timestamp.ToString(), _now()) : null;
    }

    public bool ReceiveAgent(RelayMessage message)
    {
        lock (_gate)
        {
            if (_offline || message.ProbeId is null) return false;
            // A reply whose probe was never recorded, already expired or superseded is dropped
            // before it can overwrite the agent metric.
            if (_total.Complete(message.ProbeId, _now()) is not { } round) return false;
            _remoteSampleTime = null;
            if (message.RttVer != 1)
            {
                _remote = new RTTMetric(Status: "unsupported");
                return true;
            }
            var remoteStatus = message.AgentRttStatus ?? "unsupported";
            // Unknown agent statuses are normalised to unsupported.
            if (remoteStatus is not ("ok" or "pending" or "timeout" or "stale")) remoteStatus = "unsupported";
            _remote = new RTTMetric(Status: remoteStatus);
            if (remoteStatus == "ok")
            {
                // Rejects out-of-range values and samples that would already be 15 s old, the same
                // limit Snapshot uses for staleness.
                if (message.AgentRttMs is { } remoteRtt &&
                    message.AgentRttAgeMs is { } remoteAge &&
                    remoteRtt >= 0 && remoteRtt < 10_000 &&
                    remoteAge >= 0 && remoteAge < 15_000 &&
                    remoteAge + round < 15_000)
                {
                    _remote = new RTTMetric(remoteRtt, "ok");
                    // Backdates the sample by its reported age plus the whole round trip: with age
                    // 2000 ms and round 300 ms it counts as 2.3 s old.
                    _remoteSampleTime = _now() - (remoteAge + round) / 1000.0;
                }
                else _remote = new RTTMetric(Status: "stale");
            }
            return true;
        }
    }

    public RTTMeasurements Snapshot()
    {
        lock (_gate)
        {
            var now = _now();
            var server = _server.Snapshot(now);
            if (_offline)
                return new RTTMeasurements(
                    server,
                    new RTTMetric(Status: "offline"),
                    new RTTMetric(Status: "offline"));
            var total = _total.Snapshot(now);
            var remote = _remote;
            // Evaluated on every read, so an ok agent value turns stale 15 s after its backdated
            // sample time without any new message.
            if (_remoteSampleTime is { } received && now - received >= 15)
                remote = new RTTMetric(Status: "stale");
            else if (_remoteSampleTime is { } metricReceived && remote.Status == "ok")
                remote = remote with { AgeMilliseconds = (long)Math.Max(0, (now - metricReceived) * 1000) };
            // A timed-out end-to-end probe means the agent figure cannot be current, so it is
            // reported as timeout too.
            if (total.Status == "timeout") remote = new RTTMetric(Status: "timeout");
            return new RTTMeasurements(server, remote, total);
        }
    }

    sealed class Lane
    {
        /// <summary>
        /// Maps probe id to send time.
        /// </summary>
        readonly Dictionary<string, double> _pending = [];
        double? _received;
        /// <summary>
        /// Send time of the probe behind the current sample; completions of older probes are
        /// rejected against it.
        /// </summary>
        double _sampleSent = double.NegativeInfinity;
        /// <summary>
        /// Send time of the newest probe abandoned by Expire.
        /// </summary>
        double _failed = double.NegativeInfinity;
        long _ms;
        void Expire(double now)
        {
            // Fire-and-forget control messages have no response. Do not retain
            // them forever or let their late completion repopulate an old lane.
            foreach (var abandoned in _pending.Where(e => now - e.Value >= 6).ToArray())
            {
                _pending.Remove(abandoned.Key);
                _failed = Math.Max(_failed, abandoned.Value);
            }
        }
        public void Begin(string id, double now)
        {
            Expire(now);
            // At most four probes are tracked; a further Begin records nothing, so its reply never
            // completes.
            if (_pending.Count < 4) _pending[id] = now;
        }
        public long? Complete(string id, double now)
        {
            Expire(now);
            // The id is removed even when the reply is rejected as older than the current sample
            // or as arriving before its send time.
            if (!_pending.Remove(id, out var sent) || sent < _sampleSent || now < sent)
                return null;
            _sampleSent = sent;
            _received = now;
            _ms = (long)((now - sent) * 1000);
            return _ms;
        }
        public RTTMetric Snapshot(double now)
        {
            Expire(now);
            // A probe abandoned after the latest successful one was sent keeps the lane in timeout
            // until a newer probe succeeds.
            if (_failed > _sampleSent) return new RTTMetric(Status: "timeout");
            // Ignore leftovers which belong to an older successful sample.
            if (_pending.Values.Any(s => s > _sampleSent &&
                now - s >= Math.Clamp(_ms / 500.0 + .05, .3, .75)))
                return new RTTMetric(Status: "pending");
            // Before this, a newer probe waiting past ms/500 + 0.05 s, clamped to 0.3–0.75 s,
            // shows pending; at 200 ms that is 0.45 s.
            if (_received is not { } received) return new RTTMetric();
            // The staleness window scales with the last RTT, clamped to 1.5–6 s, so a 500 ms
            // sample goes stale after 2 s.
            if (now - received >= Math.Clamp(_ms / 250.0, 1.5, 6.0)) return new RTTMetric(Status: "stale");
            return new RTTMetric(_ms, "ok", (long)Math.Max(0, (now - received) * 1000));
        }
    }
    readonly object _gate = new();
    readonly Func<double> _now;
    Lane _server = new();
    Lane _total = new();
    RTTMetric _remote = new();
    /// <summary>
    /// Clock time at which the current agent sample is taken to have been measured.
    /// </summary>
    double? _remoteSampleTime;
    bool _offline;
    long _lastTimestamp;
}
