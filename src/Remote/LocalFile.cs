/*
 * Opens local files for the sending side of a copy and maps local I/O failures to protocol error
 * codes. OpenSource.OpenAsync normalizes the path, optionally requires an allowed root, rejects
 * reparse points along the path, then opens the file with read-only sharing, hashes it once and
 * rewinds it. It records length and write time so StillUnchanged can spot later changes. Failures
 * surface as FileFailure with a code, and LocalFile.Translate turns other exceptions into one.
 * LocalFile also holds helpers for mode bits, temporary names, timestamps and lowercase sha256
 * hex.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace RelayTerm.Remote;

/// <summary>A typed protocol failure raised while opening or finishing a local file.</summary>
/// <param name="code">One of the #/definitions/err_code values.</param>
/// <param name="detail">Free text kept for diagnostics; never the primary signal.</param>
public sealed class FileFailure(string code, string detail = "") : Exception(detail.Length > 0 ? $"{code}: {detail}" : code)
{
    /// <summary>
    /// Exception.Message is "code: detail", or just the code when detail is empty. Callers branch
    /// on Code.
    /// </summary>
    public string Code { get; } = code;
    public string Detail { get; } = detail;
}

/// <summary>
/// The sending side of a copy: the opened file plus its size, sha256, mode and modification time.
/// The stream stays open with read-only sharing, so the file cannot be written while it is held.
/// </summary>
public sealed class OpenSource : IDisposable
{
    /// <summary>
    /// Rewound to position 0 by OpenAsync. This instance owns it and closes it in Dispose.
    /// </summary>
    public FileStream Stream { get; }
    public ulong Size { get; }
    public string Sha256 { get; }
    public int Mode { get; }
    public long MtimeMs { get; }

    // Snapshot taken at open, for end-of-stream source-changed detection.
    private readonly long _lengthAtOpen;
    /// <summary>
    /// Compared against a fresh FileInfo by StillUnchanged.
    /// </summary>
    private readonly DateTime _mtimeAtOpen;

    private OpenSource(FileStream stream, ulong size, string sha256, int mode, long mtimeMs, long lengthAtOpen, DateTime mtimeAtOpen)
    {
        Stream = stream; Size = size; Sha256 = sha256; Mode = mode; MtimeMs = mtimeMs;
        _lengthAtOpen = lengthAtOpen; _mtimeAtOpen = mtimeAtOpen;
    }

    /// <summary>True while the open file is still the one the transfer started from.</summary>
    public bool StillUnchanged()
    {
        // The check goes by path through Stream.Name and compares only existence, length and last
        // write time. Any exception, such as the file being deleted or inaccessible, counts as
        // changed.
        try
        {
            var now = new FileInfo(Stream.Name);
            now.Refresh();
            return now.Exists && now.Length == _lengthAtOpen && now.LastWriteTimeUtc == _mtimeAtOpen;
        }
        catch { return false; }
    }

    public void Dispose() => Stream.Dispose();

    public static async Task<OpenSource> OpenAsync(string rawPath, bool enforceRoot, CancellationToken ct)
    {
        // Normalization errors surface as invalid_request through NormalizeOrFail.
        var path = NormalizeOrFail(rawPath);
        if (enforceRoot && SafePath.ContainingRoot(path) is null)
            throw new FileFailure("path_outside_root");
        // Checks the path itself and each ancestor before any handle is opened.
        LocalFile.RejectReparsePointsAlongPath(path);

        FileStream stream;
        // FileShare.Read admits other readers but refuses writers while this handle stays open.
        // The buffer is 1 MiB.
        try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true); }
        catch (Exception ex) { throw LocalFile.Translate(ex); }

        try
        {
            var info = new FileInfo(path);
            info.Refresh();
            // Directory and reparse checks run after opening, on the opened path's current
            // attributes.
            if (!info.Exists || (info.Attributes & FileAttributes.Directory) != 0)
                throw new FileFailure("invalid_request", "source is not a regular file");
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new FileFailure("path_outside_root", "source is a reparse point");
            var length = info.Length;
            // Sizes above EndpointPolicy.MaxFileSize are refused before hashing.
            if (length < 0 || (ulong)length > EndpointPolicy.MaxFileSize) throw new FileFailure("too_large");

            // One pass pins sha256 before the offer; the stream is then rewound for sending.
            string digest;
            using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[1 << 20];
                int read;
                while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    hasher.AppendData(buffer, 0, read);
                digest = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
            }

            info.Refresh();
            // Hashing reads until EOF, so a length change during the pass means the digest may not
            // match the size offered.
            if (!info.Exists || info.Length != length)
                throw new FileFailure("source_changed");

            // The hash pass left the stream at EOF, so it is rewound for sending.
            stream.Position = 0;
            return new OpenSource(stream, (ulong)length, digest, LocalFile.ModeFor(info),
                new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds(), length, info.LastWriteTimeUtc);
        }
        catch
        {
            // On any failure the handle is closed before rethrowing. On success the returned
            // OpenSource owns it.
            stream.Dispose();
            throw;
        }
    }

    private static string NormalizeOrFail(string raw)
    {
        try { return SafePath.Normalize(raw); }
        catch (RemoteProtocolException ex) { throw new FileFailure("invalid_request", ex.Message); }
    }
}

/// <summary>
/// The client's local-file primitives. sha256 is always lowercase hex.
/// </summary>
public static class LocalFile
{
    /// <summary>
    /// In octal, 0x124 is 0444 and 0x1A4 is 0644: read-only files lose owner write, and all other
    /// files get rw-r--r--.
    /// </summary>
    public static int ModeFor(FileSystemInfo info) =>
        (info.Attributes & FileAttributes.ReadOnly) != 0 ? 0x124 : 0x1A4;

    /// <summary>A temporary sibling name for a target's file name.</summary>
    public static string TemporaryNameFor(string targetName) => $".{targetName}.relaycp-{Guid.NewGuid().ToString("N")[..16]}";

    /// <summary>
    /// Walks from the path up through each parent, at most 256 levels, until GetDirectoryName
    /// returns null or the same string. Attribute read errors, such as a component not existing
    /// yet, are ignored, so only existing reparse points cause rejection.
    /// </summary>
    public static void RejectReparsePointsAlongPath(string normalizedPath)
    {
        var current = normalizedPath;
        var depth = 0;
        while (!string.IsNullOrEmpty(current) && depth++ < 256)
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new FileFailure("path_outside_root", $"'{current}' is a reparse point");
            }
            catch (FileFailure) { throw; }
            catch { }

            var parent = Path.GetDirectoryName(current);
            if (parent is null || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase)) break;
            current = parent;
        }
    }

    /// <summary>Maps a local I/O exception onto the contract's error codes.</summary>
    public static FileFailure Translate(Exception ex)
    {
        // Order matters. FileNotFound, DirectoryNotFound and PathTooLong are IOException
        // subclasses, so they must match before the generic IOException guards. An existing
        // FileFailure passes through unchanged.
        switch (ex)
        {
            case FileFailure failure:
                return failure;
            case RemoteProtocolException protocol:
                return new FileFailure("invalid_request", protocol.Message);
            case UnauthorizedAccessException:
                return new FileFailure("permission_denied", ex.Message);
            case DirectoryNotFoundException:
            case FileNotFoundException:
                return new FileFailure("io_error", ex.Message);
            case PathTooLongException:
                return new FileFailure("invalid_request", ex.Message);
            case IOException io when IsDiskFull(io):
                return new FileFailure("io_error", "no space left on device");
            case IOException io when IsExists(io):
                return new FileFailure("already_exists", io.Message);
            default:
                return new FileFailure("io_error", ex.Message);
        }
    }

    private static bool IsDiskFull(IOException ex)
    {
        // For HRESULTs built from Win32 errors, the low 16 bits hold the Win32 error code.
        var win = ex.HResult & 0xFFFF;
        return win == 112 /* ERROR_DISK_FULL */ || win == 39 /* ERROR_HANDLE_DISK_FULL */;
    }

    private static bool IsExists(IOException ex)
    {
        var win = ex.HResult & 0xFFFF;
        return win == 80 /* ERROR_FILE_EXISTS */ || win == 183 /* ERROR_ALREADY_EXISTS */;
    }

    /// <summary>
    /// Clamping to the range FromUnixTimeMilliseconds accepts turns negative or huge values into
    /// the nearest valid time instead of an exception.
    /// </summary>
    public static DateTime FromUnixMs(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(Math.Clamp(ms, 0, 253402300799999L)).UtcDateTime;

    public static bool IsValidSha256(string? value)
    {
        // Only exactly 64 lowercase hex characters pass, so uppercase digests are rejected.
        if (value is null || value.Length != 64) return false;
        foreach (var c in value)
        {
            if (!((c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'))) return false;
        }
        return true;
    }

    /// <summary>
    /// Produces the lowercase form IsValidSha256 requires.
    /// </summary>
    public static string HexLower(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>
    /// Culture-independent digits, with no group separators from the current locale.
    /// </summary>
    public static string InvariantString(long value) => value.ToString(CultureInfo.InvariantCulture);
}
