using System.Diagnostics.CodeAnalysis;
using System.IO;
namespace RelayTerm.Remote;

/// <summary>Host-side sync application: set-difference of two scanned trees. Pure and synchronous;
/// the agent executes it. Plan only — mutation is elsewhere.</summary>
public sealed record SyncPlan(List<SyncEntry> Directories, List<SyncEntry> Transfers,
    List<string> Deletions, List<string> TypeConflicts);

public static class SyncCompare
{
    /// <summary>Files copy when <paramref name="checksum"/> and the sha differs (or either sha is null),
    /// else when size differs or mtime differs and not checksum. A source file whose destination path
    /// is a directory is a type conflict. Deletions are destination paths absent from source, downward-closed.</summary>
    public static SyncPlan Build(IReadOnlyList<SyncEntry> source, IReadOnlyList<SyncEntry> destination,
        bool checksum, bool delete)
    {
        // Last entry wins when a path repeats; paths compare ordinally, so case-only differences
        // count as distinct paths.
        var destMap = new Dictionary<string, SyncEntry>(StringComparer.Ordinal);
        foreach (var e in destination) destMap[e.Path] = e;
        var sourceByPath = new Dictionary<string, SyncEntry>(StringComparer.Ordinal);
        foreach (var e in source) sourceByPath[e.Path] = e;
        // Shallowest first so every parent exists before its children; ties by path keep the plan
        // deterministic.
        var directories = source.Where(e => e.IsDirectory).OrderBy(e => e.Depth)
            .ThenBy(e => e.Path, StringComparer.Ordinal).ToList();
        var transfers = new List<SyncEntry>(); var typeConflicts = new List<string>();
        foreach (var entry in source)
        {
            // Directories are created from the directories list, never transferred.
            if (entry.IsDirectory) continue;
            if (!destMap.TryGetValue(entry.Path, out var target))
            {
                transfers.Add(entry);
            }
            else if (target.IsDirectory)
            {
                // The file is neither copied nor deleted here; the directory in its way is left
                // for the caller.
                typeConflicts.Add(entry.Path);
            }
            else
            {
                // Treat a null checksum as "different": an unknown digest can't be trusted as equal,
                // so when checksums are required the file is re-transferred rather than assumed synced.
                bool changed = checksum
                    ? entry.Sha256 == null || target.Sha256 == null || !string.Equals(entry.Sha256, target.Sha256, StringComparison.Ordinal)
                    : entry.Size != target.Size || entry.MtimeMs != target.MtimeMs;
                // Without checksums, a touched file of equal size still copies because its mtime
                // moved.
                if (changed) transfers.Add(entry);
            }
        }
        var deletions = new List<string>();
        // Files sort before directories and deeper paths before shallower, e.g. a/b/c.txt, then
        // a/b, then a.
        if (delete)
            deletions = destination.Where(e => !sourceByPath.ContainsKey(e.Path))
                .OrderBy(e => e.IsDirectory ? 1 : 0).ThenByDescending(e => e.Depth).ThenBy(e => e.Path, StringComparer.Ordinal)
                .Select(e => e.Path).ToList();   // descendant-first: leaves before their directories
        return new SyncPlan(directories, transfers, deletions, typeConflicts);
    }
}
