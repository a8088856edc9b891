namespace RelayTerm.Remote;

/// <summary>The phase a remote transfer is in, for status display. Data, not behaviour.</summary>
public enum TransferPhase { Running, Done, Error, Cancelled, Started, Progress, Ended, Refused }

/// <summary>Which side initiated the transfer, for the inbox labels.</summary>
public enum TransferOrigin
{
    /// <summary>The operator started the transfer from this device.</summary>
    Local,
    /// <summary>A transfer a plugin started through the sidecar.</summary>
    Plugin,
    /// <summary>A transfer a peer started on this device.</summary>
    Remote,
}

/// <summary>
/// A render-model snapshot of one transfer for the status panel: where it started,
/// how a directory transfer got on (<c>FilesDone</c> of <c>FilesTotal</c>), how a
/// file transfer got on (<c>Bytes</c> against <c>Total</c>), how many files a sync
/// deleted (<c>FilesDeleted</c>), and the transfer's <c>Id</c> so progress can be
/// applied in place. Kept a plain immutable record with no UI.
/// </summary>
public sealed record TransferActivity(
    Guid Id,
    TransferPhase Phase,
    TransferOrigin Origin = TransferOrigin.Local,
    string Kind = "file",
    string Direction = "",
    string RemotePath = "",
    string LocalPath = "",
    ulong Bytes = 0,
    ulong Total = 0,
    int FilesDone = 0,
    int FilesTotal = 0,
    string Code = "",
    int FilesDeleted = 0);
