/*
 * Defines the JSON shapes of relay control frames. RelayMessage is one flat class holding every
 * field any frame type uses, and the smaller classes are the list items and results it carries.
 * Missing fields read as null in RelayMessage. PtyInfo and FsResult instead turn a null into an
 * empty string or list, so callers never see null there.
 */
using System.Text.Json.Serialization;

namespace RelayTerm.Net;

/// <summary>
/// One relay control frame, either way (../shared/relay-protocol.md). Fields a frame does not
/// carry stay null and are not written.
/// </summary>
public sealed class RelayMessage
{
    /// <summary>
    /// The frame type decides which other fields matter; ConnectionManager switches on it.
    /// </summary>
    [JsonPropertyName("type")] public string? Type { get; set; }
    // Pairing.
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("nickname")] public string? Nickname { get; set; }
    [JsonPropertyName("client_id")] public string? ClientId { get; set; }
    [JsonPropertyName("capabilities")] public string[]? Capabilities { get; set; }
    /// <summary>
    /// Nullable so the pair frame writes an explicit value, while other frames, leaving it null,
    /// omit the field.
    /// </summary>
    [JsonPropertyName("directed_pty_routing")] public bool? DirectedPtyRouting { get; set; }
    [JsonPropertyName("protocol")] public string? Protocol { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("controller_id")] public string? ControllerId { get; set; }
    [JsonPropertyName("machine_id")] public string? MachineId { get; set; }
    [JsonPropertyName("home_dir")] public string? HomeDir { get; set; }
    [JsonPropertyName("os")] public string? Os { get; set; }
    /// <summary>
    /// Absent in a paired frame means alive to ConnectionManager.
    /// </summary>
    [JsonPropertyName("agent_alive")] public bool? AgentAlive { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("controllers")] public List<RelayControllerInfo>? Controllers { get; set; }
    [JsonPropertyName("limit")] public int? Limit { get; set; }
    [JsonPropertyName("current")] public int? Current { get; set; }
    /// <summary>
    /// Read from kicked, agent.offline and pty.error frames; by names who kicked.
    /// </summary>
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("by")] public string? By { get; set; }
    // Terminals.
    [JsonPropertyName("ptys")] public List<PtyInfo>? Ptys { get; set; }
    [JsonPropertyName("pty_id")] public int? PtyId { get; set; }
    /// <summary>
    /// Outgoing pty.input puts base64 of UTF-8 text here, and pty.output's value is passed on
    /// unchanged.
    /// </summary>
    [JsonPropertyName("data")] public string? Data { get; set; }
    [JsonPropertyName("exit_code")] public int? ExitCode { get; set; }
    [JsonPropertyName("cols")] public int? Cols { get; set; }
    [JsonPropertyName("rows")] public int? Rows { get; set; }
    [JsonPropertyName("cwd")] public string? Cwd { get; set; }
    [JsonPropertyName("command")] public string? Command { get; set; }
    // Folders.
    [JsonPropertyName("op")] public string? Op { get; set; }
    [JsonPropertyName("path")] public string? Path { get; set; }
    /// <summary>
    /// Nullable so a missing success reads as false in FsResult.
    /// </summary>
    [JsonPropertyName("success")] public bool? Success { get; set; }
    [JsonPropertyName("entries")] public List<FsEntry>? Entries { get; set; }
    // Latency.
    [JsonPropertyName("ts")] public long? Ts { get; set; }
    [JsonPropertyName("cpu")] public double? Cpu { get; set; }
    [JsonPropertyName("mem")] public double? Mem { get; set; }
    [JsonPropertyName("probe_id")] public string? ProbeId { get; set; }
    [JsonPropertyName("rtt_ver")] public int? RttVer { get; set; }
    [JsonPropertyName("agent_rtt_status")] public string? AgentRttStatus { get; set; }
    [JsonPropertyName("agent_rtt_ms")] public long? AgentRttMs { get; set; }
    [JsonPropertyName("agent_rtt_age_ms")] public long? AgentRttAgeMs { get; set; }
    // Data connections.
    [JsonPropertyName("request_id")] public string? RequestId { get; set; }
}

/// <summary>A PTY on the agent, as pty.list reports it.</summary>
public sealed class PtyInfo
{
    [JsonPropertyName("pty_id")] public int PtyId { get; set; }
    /// <summary>
    /// A JSON null becomes an empty string, so readers never get null.
    /// </summary>
    [JsonPropertyName("client_id")] public string ClientId { get; set => field = value ?? ""; } = "";
    [JsonPropertyName("controller_id")] public string ControllerId { get; set => field = value ?? ""; } = "";
    [JsonPropertyName("cwd")] public string Cwd { get; set => field = value ?? ""; } = "";
    /// <summary>"running" or "exited".</summary>
    [JsonPropertyName("state")] public string State { get; set => field = value ?? ""; } = "";
}

/// <summary>The answer to an fs request; Path is the request's path, unchanged.</summary>
public sealed class FsResult
{
    [JsonPropertyName("op")] public string Op { get; set => field = value ?? ""; } = "";
    [JsonPropertyName("path")] public string Path { get; set => field = value ?? ""; } = "";
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("error")] public string Error { get; set => field = value ?? ""; } = "";
    /// <summary>
    /// A missing or null entry list becomes an empty list.
    /// </summary>
    [JsonPropertyName("entries")] public List<FsEntry> Entries { get; set => field = value ?? []; } = [];
}

public sealed class FsEntry
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    /// <summary>
    /// Named is_dir on the wire and IsDirectory in code.
    /// </summary>
    [JsonPropertyName("is_dir")] public bool IsDirectory { get; set; }
}

/// <summary>
/// Built from a paired frame; ConnectionManager passes missing values as empty strings.
/// </summary>
public sealed record PairedInfo(string MachineId, string Code, string HomeDir, string Os);

public sealed class RelayControllerInfo
{
    /// <summary>
    /// The id that takeover and controller.left refer to.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("nickname")] public string Nickname { get; set; } = "";
}
