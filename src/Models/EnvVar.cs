namespace RelayTerm.Models;

/// <summary>One environment variable a session exports before it starts.</summary>
public sealed class EnvVar
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}
