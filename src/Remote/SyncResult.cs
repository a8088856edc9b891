/*
 * Records a finished sync's counts, bytes, duration and final JSON message, and turns them into a
 * success flag and a CLI exit code; SyncProgress carries running totals.
 */
using System.Text.Json.Nodes;

namespace RelayTerm.Remote;

public sealed record SyncResult(
    JsonObject Terminal,
    int FilesSent,
    int FilesSkipped,
    int FilesFailed,
    int FilesDeleted,
    ulong BytesSent,
    long DurationMs)
{
    /// <summary>
    /// When a lookup gives null, the value falls back to "type", then "(none)".
    /// </summary>
    public string Code => JsonField.String(Terminal, "code") ?? JsonField.String(Terminal, "type") ?? "(none)";

    public bool Succeeded => JsonField.String(Terminal, "type") == "sync_complete" && FilesFailed == 0;

    public int ToCliExitCode()
    {
        var type = JsonField.String(Terminal, "type");
        if (type == "sync_complete")
        {
            // A completed sync with any failed file still exits 1.
            return FilesFailed == 0 ? 0 : 1;
        }

        // Other terminal messages map by code, e.g. "busy" gives 126; unknown codes give 125.
        return Code switch
        {
            "timeout" => 124,
            "cancelled" => 130,
            "permission_denied" or "path_outside_root" or "delete_refused" or "unsupported" or "busy" => 126,
            _ => 125,
        };
    }
}

public sealed record SyncProgress(
    string Phase,
    int FilesTotal,
    int FilesDone,
    ulong BytesTotal,
    ulong BytesDone,
    string Current);
