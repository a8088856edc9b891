namespace RelayTerm.Models;

/// <summary>A running PTY on the agent, as the session list shows it.</summary>
public sealed class SessionUser : Bindable
{
    public int PtyId { get; set; }
    public string Cwd { get; set; } = "";
    public string Name { get; set; } = "";
    public string Avatar { get; set; } = "";
    public bool IsSelf { get; set; }
    public bool IsActive { get; set => Set(ref field, value); }
}
