namespace RelayTerm.Models;

/// <summary>A terminal tab; a terminated tab stays, masked, until it is closed.</summary>
public sealed class PtyTab : Bindable
{
    public int PtyId { get; set; }
    public string Title { get; set => Set(ref field, value); } = "";
    public bool IsActive { get; set => Set(ref field, value); }
    public bool IsTerminated { get; set => Set(ref field, value); }
}
