/*
 * Receives one copied file through a strict sequence: Create validates the request and opens the
 * temporary file, AppendAsync writes chunks in order, Commit publishes the file once, and Dispose
 * closes it. Received and the running hash are shared between AppendAsync and Commit, so appends
 * must finish before Commit. Commit and Dispose take the same lock, so a dispose cannot delete the
 * temporary file halfway through a commit. Failures surface as FileFailure, with underlying IO
 * errors passed through LocalFile.Translate.
 */
using System.IO;
using System.Security.Cryptography;

namespace RelayTerm.Remote;

/// <summary>
/// The receiving side of a copy: writes a temporary sibling of the target while hashing, then on
/// Commit verifies length and sha256, applies mtime and the read-only bit, and replaces the target
/// atomically. Disposing an uncommitted receiver deletes the temporary file.
/// </summary>
public sealed class FileReceiver : IDisposable
{
    private readonly object _gate = new();
    private readonly string _sha256;
    private readonly int _mode;
    private readonly long _mtimeMs;
    private readonly bool _overwrite;
    private readonly string _temporaryPath;
    private readonly FileStream _stream;
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private readonly Action<ulong, ulong>? _progress;
    private bool _committed;
    private bool _disposed;

    public Guid Id { get; }
    public string TargetPath { get; }
    public ulong ExpectedSize { get; }
    public ulong Received { get; private set; }

    private FileReceiver(Guid id, string targetPath, ulong size, string sha256, int mode, long mtimeMs,
        bool overwrite, Action<ulong, ulong>? progress)
    {
        Id = id; TargetPath = targetPath; ExpectedSize = size; _sha256 = sha256; _mode = mode;
        _mtimeMs = mtimeMs; _overwrite = overwrite; _progress = progress;
        // The temporary file sits in the target's own directory, so the final move does not cross
        // directories.
        _temporaryPath = Path.Combine(Path.GetDirectoryName(targetPath)!, LocalFile.TemporaryNameFor(Path.GetFileName(targetPath)));
        // CreateNew fails if the temporary name already exists, so no existing file is written
        // over.
        try { _stream = new FileStream(_temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16, useAsync: true); }
        catch (Exception ex) { throw LocalFile.Translate(ex); }
    }

    /// <summary>Checks a descriptor before anything is written; returns the normalized target.</summary>
    public static string ValidateTarget(string path, ulong size, string? sha256, int mode, long mtimeMs,
        bool overwrite, bool enforceRoot)
    {
        string target;
        try { target = SafePath.Normalize(path); }
        catch (RemoteProtocolException ex) { throw new FileFailure("invalid_request", ex.Message); }
        // Rejects a missing or malformed hash before any file is created.
        if (!LocalFile.IsValidSha256(sha256)) throw new FileFailure("invalid_request", "sha256 must be 64 lowercase hex digits");
        // mode must fit in twelve permission bits (0..4095), and mtime may not be negative.
        if (mode is < 0 or > 4095 || mtimeMs < 0) throw new FileFailure("invalid_request", "invalid mode or mtime_ms");
        if (size > EndpointPolicy.MaxFileSize) throw new FileFailure("too_large");
        if (enforceRoot)
        {
            // With enforceRoot, the target must lie under a root, and LocalFile checks the path
            // for reparse points.
            if (SafePath.ContainingRoot(target) is null) throw new FileFailure("path_outside_root");
            LocalFile.RejectReparsePointsAlongPath(target);
        }
        // A directory at the target fails even when overwriting is allowed.
        if (Directory.Exists(target)) throw new FileFailure("already_exists", "target is a directory");
        if (!overwrite && File.Exists(target)) throw new FileFailure("already_exists");
        // The parent must already exist; it is never created here.
        if (!Directory.Exists(Path.GetDirectoryName(target)))
            throw new FileFailure("io_error", "target directory does not exist");
        return target;
    }

    public static FileReceiver Create(Guid id, string path, ulong size, string? sha256, int mode, long mtimeMs,
        bool overwrite, bool enforceRoot, Action<ulong, ulong>? progress)
    {
        var target = ValidateTarget(path, size, sha256, mode, mtimeMs, overwrite, enforceRoot);
        // Validation runs before the constructor, so a bad request never leaves a temporary file
        // behind.
        return new FileReceiver(id, target, size, sha256!, mode, mtimeMs, overwrite, progress);
    }

    public async Task AppendAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        // Checked before writing: with 10 of 12 bytes received, a 3-byte chunk makes 13 and fails
        // with nothing written.
        if (Received + (ulong)data.Length > ExpectedSize) throw new FileFailure("length_mismatch");
        await _stream.WriteAsync(data, ct).ConfigureAwait(false);
        // The hash sees exactly the bytes written, in order, so Commit compares the hash of the
        // file's content.
        _hash.AppendData(data.Span);
        Received += (ulong)data.Length;
        _progress?.Invoke(Received, ExpectedSize);
    }

    /// <summary>Verifies and publishes the file; returns its sha256.</summary>
    public string Commit()
    {
        lock (_gate)
        {
            // A second Commit, or one after Dispose, fails without touching the file.
            if (_disposed || _committed) throw new FileFailure("io_error", "receiver is closed");
            if (Received != ExpectedSize) throw new FileFailure("length_mismatch");
            // Resetting the hash means it can be taken only once, which the committed check
            // enforces.
            var sha = LocalFile.HexLower(_hash.GetHashAndReset());
            if (sha != _sha256) throw new FileFailure("sha256_mismatch");
            try
            {
                // Flushed to disk and closed before the timestamp, the attribute and the move are
                // applied.
                _stream.Flush(flushToDisk: true);
                _stream.Dispose();
                File.SetLastWriteTimeUtc(_temporaryPath, LocalFile.FromUnixMs(_mtimeMs));
                // Without the owner's write bit the file arrives read-only.
                if ((_mode & 0x80) == 0)
                    File.SetAttributes(_temporaryPath, File.GetAttributes(_temporaryPath) | FileAttributes.ReadOnly);
                // Checked again because a file may have appeared at the target since
                // ValidateTarget.
                if (!_overwrite && File.Exists(TargetPath)) throw new FileFailure("already_exists");
                File.Move(_temporaryPath, TargetPath, overwrite: _overwrite);
            }
            catch (Exception ex) { throw LocalFile.Translate(ex); }
            // Set only after the move, so a failure above leaves the receiver uncommitted and
            // Dispose deletes the temporary file.
            _committed = true;
            return sha;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _stream.Dispose();
            _hash.Dispose();
            // A committed file has been moved to the target, so nothing is deleted.
            if (_committed) return;
            try
            {
                // Clears a read-only bit Commit may have set before it failed, so the delete can
                // succeed; errors are ignored.
                File.SetAttributes(_temporaryPath, FileAttributes.Normal);
                File.Delete(_temporaryPath);
            }
            catch { }
        }
    }
}
