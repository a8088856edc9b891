/*
 * Supplies an identifier that stays the same across runs. It reads the identifier from
 * client-id.txt in the app-data folder, or generates a new GUID and saves it when the file is
 * missing, empty or unreadable. After the first read, the static field serves every later call.
 */
using System.IO;

namespace RelayTerm.Services;

/// <summary>
/// Stable per-installation identity used to attribute PTY sessions, kept in
/// `%APPDATA%\RelayTerm\client-id.txt`.
/// </summary>
public static class ClientIdentity
{
    private static string? _cachedId;

    public static string Id
    {
        get
        {
            if (_cachedId is not null) return _cachedId;
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RelayTerm");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "client-id.txt");
            if (File.Exists(path))
            {
                try
                {
                    var existing = File.ReadAllText(path).Trim();
                    if (existing.Length > 0) { _cachedId = existing; return _cachedId; }
                }
                catch { }
            }
            var fresh = Guid.NewGuid().ToString();
            // A failed write is ignored: this process still uses the GUID, but the next launch
            // generates a different one.
            try { File.WriteAllText(path, fresh); } catch { }
            _cachedId = fresh;
            return _cachedId;
        }
    }
}
