/*
 * Builds and reads the file-list manifest that a synchronization exchanges. DirectoryWalker
 * recursively enumerates a local root into SyncEntry records plus SyncSkip reports. It consults a
 * SyncExclude compiled once from the caller's patterns, so excluded directories are never entered.
 * SyncEntry converts each record to and from JSON, and FromJson re-validates every incoming field,
 * throwing SyncFailure with a reason code on anything out of range. Paths stay relative and
 * '/'-separated throughout, so the same strings feed exclusion matching, JSON and depth ordering.
 */
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace RelayTerm.Remote;

/// <summary>
/// One entry of a sync manifest. Paths are '/'-separated and relative to the
/// manifest root. <see cref="Mode"/> is the POSIX mode bits only (no file-type bits). The
/// <see cref="Size"/>/<see cref="MtimeMs"/> fields of directory entries are 0 and meaningless.
/// </summary>
public sealed record SyncEntry(
    string Path,
    bool IsDirectory,
    ulong Size,
    long MtimeMs,
    int Mode,
    string? Sha256)
{
    /// <summary>
    /// Directories serialize only path, type and mode, since their size and mtime carry no meaning;
    /// sha256 is written only when a hash was computed.
    /// </summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["path"] = Path,
            ["type"] = IsDirectory ? "dir" : "file",
            ["mode"] = Mode,
        };
        if (!IsDirectory)
        {
            o["size"] = Size;
            o["mtime_ms"] = MtimeMs;
            if (Sha256 is not null) o["sha256"] = Sha256;
        }
        return o;
    }

    /// <summary>
    /// Parses one incoming entry, checking path, type and mode first, then size, mtime and hash for
    /// files only; the first failure throws SyncFailure naming the entry. Any type other than
    /// "file" or "dir" is rejected.
    /// </summary>
    public static SyncEntry FromJson(JsonObject o)
    {
        var path = JsonField.String(o, "path") ?? throw new SyncFailure("manifest_protocol_error", "entry has no path");
        ValidateRelativePath(path);
        var isDir = JsonField.String(o, "type") switch
        {
            "file" => false,
            "dir" => true,
            var t => throw new SyncFailure("manifest_protocol_error", $"entry '{path}' has type '{t}'"),
        };
        // A missing mode defaults to 0; the accepted range 0..4095 is the twelve permission,
        // setuid, setgid and sticky bits (octal 7777), consistent with the no-file-type-bits rule.
        var mode = JsonField.Integer(o, "mode") ?? 0;
        if (mode is < 0 or > 4095) throw new SyncFailure("manifest_protocol_error", $"entry '{path}' has mode {mode}");

        // Directory entries ignore any size, mtime or sha256 in the JSON and always get zeros and
        // null.
        if (isDir) return new SyncEntry(path, true, 0, 0, (int)mode, null);

        var size = JsonField.UInt64(o, "size");
        var mtime = JsonField.Integer(o, "mtime_ms");
        // Both fields are required for files, and a negative mtime is rejected, so every parsed
        // file entry carries a timestamp at or after the Unix epoch.
        if (size is null || mtime is null || mtime < 0)
            throw new SyncFailure("manifest_protocol_error", $"entry '{path}' is missing size or mtime_ms");
        var sha = JsonField.String(o, "sha256");
        // sha256 is optional, but a present value must pass LocalFile.IsValidSha256.
        if (sha is not null && !LocalFile.IsValidSha256(sha))
            throw new SyncFailure("manifest_protocol_error", $"entry '{path}' has a malformed sha256");
        return new SyncEntry(path, false, size.Value, mtime.Value, (int)mode, sha);
    }

    /// <summary>Rejects anything that is not a safe relative path.</summary>
    public static void ValidateRelativePath(string path)
    {
        // Only the empty case reports manifest_protocol_error; every other rejection here reports
        // invalid_request.
        if (path.Length == 0) throw new SyncFailure("manifest_protocol_error", "empty relative path");
        if (path.IndexOf('\0') >= 0) throw new SyncFailure("invalid_request", "relative path contains NUL");
        if (path[0] == '/' || path.Contains('\\'))
            throw new SyncFailure("invalid_request", $"'{path}' is not a relative '/'-separated path");
        if (System.Text.Encoding.UTF8.GetByteCount(path) > SafePath.MaxPathBytes)
            throw new SyncFailure("invalid_request", "relative path exceeds 4096 bytes");
        // The split catches forms that the leading-slash test misses: 'a//b' and a trailing 'a/'
        // produce an empty segment, and a '.' or '..' segment anywhere would let the path alias
        // another or climb out of the root.
        foreach (var segment in path.Split('/'))
        {
            if (segment.Length == 0)
                throw new SyncFailure("invalid_request", $"'{path}' has an empty path segment");
            if (segment is "." or "..")
                throw new SyncFailure("invalid_request", $"'{path}' contains a '{segment}' segment");
        }
    }

    /// <summary>Depth used for create-parent-first / delete-children-first ordering.</summary>
    public int Depth => Path.Count(c => c == '/');
}

/// <summary>An entry that was left out of a synchronization because it is a symbolic link, a
/// special file, or unreadable. Reported to the caller. Exclusions are not recorded here.</summary>
public sealed record SyncSkip(string Path, string Reason)
{
    public JsonObject ToJson() => new() { ["path"] = Path, ["reason"] = Reason };
}

/// <summary>Minimal glob-style exclude matcher, compiled once per request.
/// '*' matches within one segment, '**' matches any number of whole segments (including none),
/// '?' matches one character within a segment. Supports '/' anchoring, a trailing '/'
/// (directory only), and '\' treated as '/'. A pattern with no '/' matches the basename at any
/// depth. Exclusion is also applied to directories, which are therefore not descended into.</summary>
public sealed class SyncExclude
{
    /// <summary>
    /// Parse throws invalid_request once either limit is passed; the byte limit counts UTF-8 bytes,
    /// not characters.
    /// </summary>
    public const int MaxPatterns = 64;
    public const int MaxPatternBytes = 256;

    /// <summary>
    /// Segments is the pattern split on '/', with a leading '**' added for unanchored patterns;
    /// DirectoryOnly records a trailing '/'.
    /// </summary>
    private sealed record Pattern(string[] Segments, bool DirectoryOnly);

    private readonly List<Pattern> _patterns = [];

    public int Count => _patterns.Count;

    /// <summary>Compiles the patterns, rejecting an empty pattern or one beyond the documented
    /// bounds.</summary>
    public static SyncExclude Parse(IEnumerable<string>? raw)
    {
        var exclude = new SyncExclude();
        // A null list yields an empty matcher whose IsExcluded always returns false.
        if (raw is null) return exclude;

        foreach (var pattern in raw)
        {
            // The count is checked before adding, so the 65th pattern is the one that throws.
            if (exclude._patterns.Count >= MaxPatterns)
                throw new SyncFailure("invalid_request", $"more than {MaxPatterns} exclude patterns");
            if (System.Text.Encoding.UTF8.GetByteCount(pattern) > MaxPatternBytes)
                throw new SyncFailure("invalid_request", $"an exclude pattern exceeds {MaxPatternBytes} bytes");
            if (pattern.IndexOf('\0') >= 0)
                throw new SyncFailure("invalid_request", "an exclude pattern contains NUL");

            var normalized = pattern.Replace('\\', '/');
            var dirOnly = normalized.EndsWith('/');
            var anchored = normalized.StartsWith('/');
            // Empty segments are dropped, so repeated slashes collapse and 'a//b' behaves as
            // 'a/b'; a pattern made only of slashes leaves nothing and is rejected.
            var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
                throw new SyncFailure("invalid_request", "an exclude pattern is empty or only '/'");

            if (!anchored) segments = ["**", .. segments]; // unanchored -> match at any depth
            exclude._patterns.Add(new Pattern(segments, dirOnly));
        }
        return exclude;
    }

    /// <summary>True if the relative path matches any pattern.</summary>
    public bool IsExcluded(string relativePath, bool isDirectory)
    {
        if (_patterns.Count == 0) return false;
        // A match must consume every path segment, not just a prefix, so pattern 'src' alone does
        // not match 'src/a.txt'; the walker instead never reaches children of an excluded
        // directory.
        var path = relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var p in _patterns)
        {
            // Directory-only patterns are skipped for files, so 'build/' leaves a file named build
            // in place.
            if (p.DirectoryOnly && !isDirectory) continue;
            if (MatchSegments(p.Segments, 0, path, 0)) return true;
        }
        return false;
    }

    /// <summary>
    /// Literal segments advance pattern and path together, and '**' tries every split point for the
    /// remainder. Example: ["**","build"] against src/build fails at k=0 ('build' vs 'src') and
    /// succeeds at k=1, consuming both segments.
    /// </summary>
    private static bool MatchSegments(string[] pattern, int pi, string[] path, int si)
    {
        while (pi < pattern.Length)
        {
            if (pattern[pi] == "**")
            {
                if (pi + 1 == pattern.Length) return true; // trailing '**' matches the rest
                // Try the rest of the pattern at every position; bounded by segment count.
                for (var k = si; k <= path.Length; k++)
                    if (MatchSegments(pattern, pi + 1, path, k)) return true;
                return false;
            }
            if (si >= path.Length) return false;
            if (!MatchOneSegment(pattern[pi], path[si])) return false;
            pi++; si++;
        }
        // Succeeds only when the path is fully consumed as well.
        return si == path.Length;
    }

    // Single-segment glob with '*', '?' — iterative with backtracking, no regex involvement.
    private static bool MatchOneSegment(string pattern, string text)
    {
        // star remembers the last '*' seen and mark how far that star has absorbed; on a mismatch
        // the star swallows one more character and matching resumes after it. Tracing 'a*c' on
        // 'abbc': 'a' matches, '*' sets star=1, mark=1, 'c' fails against 'b' twice so mark moves
        // to 2 then 3, and 'c' matches the last character.
        int p = 0, t = 0, star = -1, mark = 0;
        while (t < text.Length)
        {
            if (p < pattern.Length && (pattern[p] == '?' || pattern[p] == text[t]))
            {
                p++; t++;
            }
            else if (p < pattern.Length && pattern[p] == '*')
            {
                star = p++;
                mark = t;
            }
            else if (star >= 0)
            {
                p = star + 1;
                t = ++mark;
            }
            else
            {
                return false;
            }
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        // Trailing stars may match nothing, so they are skipped before requiring the whole pattern
        // to be used.
        return p == pattern.Length;
    }
}

/// <summary>Result of walking a sync root.</summary>
public sealed record SyncManifest(List<SyncEntry> Entries, List<SyncSkip> Skipped);

/// <summary>
/// Recursive walk of the local sync root producing a <see cref="SyncManifest"/>.
///
/// Symbolic links, reparse points and special files are never followed and never included as
/// content; they are reported in <see cref="SyncManifest.Skipped"/>. Hard-link count is not
/// tracked. Directory entries are walked in ordinal path order.
/// </summary>
public static class DirectoryWalker
{
    /// <summary>
    /// Starting with an empty prefix keeps top-level names free of a leading slash. Entries
    /// accumulate in pre-order, each directory before its contents, in ordinal name order per
    /// level.
    /// </summary>
    public static SyncManifest Walk(string root, SyncExclude exclude, bool checksum, CancellationToken ct = default)
    {
        var entries = new List<SyncEntry>();
        var skipped = new List<SyncSkip>();
        WalkInto(root, "", exclude, checksum, entries, skipped, ct);
        return new SyncManifest(entries, skipped);
    }

    private static void WalkInto(
        string directory, string relativePrefix, SyncExclude exclude, bool checksum,
        List<SyncEntry> entries, List<SyncSkip> skipped, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        IReadOnlyList<FileSystemInfo> children;
        try
        {
            // Children are materialized and sorted by ordinal name, so manifest order does not
            // depend on the file system's enumeration order, and enumeration errors surface here
            // rather than mid-loop.
            children = new DirectoryInfo(directory).EnumerateFileSystemInfos()
                .OrderBy(i => i.Name, StringComparer.Ordinal)
                .ToList();
        }
        catch (UnauthorizedAccessException)
        {
            // The directory's own entry, already added by the caller, stays in entries while its
            // unreadable contents are reported as one skip.
            skipped.Add(new SyncSkip(relativePrefix.TrimEnd('/'), "unreadable"));
            return;
        }
        catch (DirectoryNotFoundException)
        {
            return; // The directory vanished between probe and walk.
        }
        catch (IOException)
        {
            skipped.Add(new SyncSkip(relativePrefix.TrimEnd('/'), "unreadable"));
            return;
        }

        foreach (var info in children)
        {
            ct.ThrowIfCancellationRequested();
            var relative = relativePrefix + info.Name;

            FileAttributes attributes;
            // Reading attributes can fail for an entry removed or locked after enumeration; it is
            // reported unreadable instead of aborting the walk.
            try { attributes = info.Attributes; }
            catch { skipped.Add(new SyncSkip(relative, "unreadable")); continue; }

            // Never dereference a link: it may point outside the root.
            if ((attributes & FileAttributes.ReparsePoint) != 0 || info.LinkTarget is not null)
            {
                skipped.Add(new SyncSkip(relative, "symlink"));
                continue;
            }

            var isDir = (attributes & FileAttributes.Directory) != 0;
            if (!isDir && info is not FileInfo)
            {
                skipped.Add(new SyncSkip(relative, "special"));
                continue;
            }
            // Exclusion runs after the link and special checks, so an excluded symlink still
            // appears in Skipped, while an excluded directory is neither listed nor descended
            // into.
            if (exclude.IsExcluded(relative, isDir)) continue;
            // The cap counts entries only, not skips, and aborts the whole walk with
            // too_many_entries rather than returning a partial manifest.
            if (entries.Count >= 200000)
                throw new SyncFailure("too_many_entries", "more than 200000 entries");

            if (isDir)
            {
                // Adding the directory before recursing gives the create-parent-first order; the
                // child prefix ends in '/' so names join directly.
                entries.Add(new SyncEntry(relative, true, 0, 0, DirectoryMode(info), null));
                WalkInto(info.FullName, relative + "/", exclude, checksum, entries, skipped, ct);
            }
            else
            {
                var file = (FileInfo)info;
                long size;
                DateTime mtimeUtc;
                // If reading either size or timestamp throws, the file is skipped rather than
                // listed with partial data.
                try
                {
                    size = file.Length;
                    mtimeUtc = file.LastWriteTimeUtc;
                }
                catch
                {
                    skipped.Add(new SyncSkip(relative, "unreadable"));
                    continue;
                }

                string? sha = null;
                if (checksum)
                {
                    // A hashing failure skips the file entirely, so with checksum on every listed
                    // file has a sha256.
                    try { sha = HashFile(file.FullName); }
                    catch { skipped.Add(new SyncSkip(relative, "unreadable")); continue; }
                }

                entries.Add(new SyncEntry(
                    relative,
                    false,
                    (ulong)size,
                    new DateTimeOffset(mtimeUtc).ToUnixTimeMilliseconds(),
                    LocalFile.ModeFor(file),
                    sha));
            }
        }
    }

    private static int DirectoryMode(FileSystemInfo info)
    {
        // Windows has no POSIX mode; a directory is 0755 unless its read-only attribute is set (0555).
        var readOnly = (info.Attributes & FileAttributes.ReadOnly) != 0;
        // 365 and 493 are the decimal forms of octal 0555 and 0755.
        return readOnly ? 365 : 493;
    }

    /// <summary>SHA-256 of a file's content, streamed in chunks, lower-case hex.</summary>
    public static string HashFile(string path)
    {
        // FileShare.Read lets other readers open the file but refuses writers while it is hashed.
        // The 1 MiB chunk keeps memory constant regardless of file size.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        int read;
        while ((read = stream.Read(buffer)) > 0) hash.AppendData(buffer, 0, read);
        return LocalFile.HexLower(hash.GetHashAndReset());
    }
}
