/*
 * Describes one agent row from the relay's admin listing for data binding. The setters of machine
 * id, code and payload also report DisplayName as changed whenever the value changes, since the
 * name is derived from all three.
 */
using System.Text.Json.Serialization;
using RelayTerm.Services;

namespace RelayTerm.Models;

public enum HostStatus { Offline, Connecting, Online }

/// <summary>One row of /admin/agents. Rows are merged in place on every poll, so the shown
/// properties raise PropertyChanged.</summary>
public sealed class HostInfo : Bindable
{
    /// <summary>
    /// Only a real change re-raises DisplayName, because Set's result gates the extra notification.
    /// </summary>
    [JsonPropertyName("machine_id")] public string MachineId { get; set { if (Set(ref field, value)) Raise(nameof(DisplayName)); } } = "";
    [JsonPropertyName("code")] public string Code { get; set { if (Set(ref field, value)) Raise(nameof(DisplayName)); } } = "";
    /// <summary>
    /// These plain setters raise no notification, so a bound view keeps their old values after a
    /// merge.
    /// </summary>
    [JsonPropertyName("owner")] public string Owner { get; set; } = "";
    [JsonPropertyName("protocol_version")] public string ProtocolVersion { get; set; } = "";
    [JsonPropertyName("app_version")] public string AppVersion { get; set; } = "";
    [JsonPropertyName("home_dir")] public string HomeDir { get; set; } = "";
    [JsonPropertyName("os")] public string Os { get; set => Set(ref field, value); } = "";
    [JsonPropertyName("cpu")] public double Cpu { get; set => Set(ref field, value); }
    [JsonPropertyName("mem")] public double Mem { get; set => Set(ref field, value); }
    [JsonPropertyName("controller_count")] public int ControllerCount { get; set => Set(ref field, value); }
    [JsonPropertyName("controllers")] public List<string> Controllers { get; set; } = [];
    /// <summary>A JSON text whose "name" labels the host.</summary>
    [JsonPropertyName("payload")] public string? Payload { get; set { if (Set(ref field, value)) Raise(nameof(DisplayName)); } }
    [JsonPropertyName("connect_time")] public string ConnectTime { get; set; } = "";

    /// <summary>
    /// The payload's name comes first, then the code, and the machine id only when the code is
    /// empty.
    /// </summary>
    [JsonIgnore] public string DisplayName => AgentDisplayName.FromPayload(Payload) ?? (Code.Length > 0 ? Code : MachineId);
    /// <summary>
    /// Status is not read from JSON, so the list owner sets it.
    /// </summary>
    [JsonIgnore] public HostStatus Status { get; set => Set(ref field, value); }
}
