/*
 * Reports the running assembly's version and informational version, plus a SHA-256 of its file,
 * and combines them into one short diagnostic line. The hash is computed once, on the first read
 * of Sha256, and the Lazy caches it. If the file can't be located or read, the hash is
 * "unavailable" and no exception is thrown.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace RelayTerm.Remote;

/// <summary>Version and SHA-256 of the running assembly, for diagnostics.</summary>
public static class BuildIdentity
{
    private static readonly Lazy<string> Digest = new(ComputeSelfSha256);

    public static string Version =>
        typeof(BuildIdentity).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    /// <summary>
    /// Keeps only the text before the first '+', so "1.2.3+abc" becomes "1.2.3". Without the
    /// attribute it falls back to Version.
    /// </summary>
    public static string ProductVersion =>
        typeof(BuildIdentity).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? Version;

    public static string Sha256 => Digest.Value;

    public static string Short()
    {
        var sha = Sha256;
        // Shows only the first 16 hex characters. The 11-character "unavailable" passes through
        // unchanged.
        if (sha.Length > 16) sha = sha[..16];
        return $"{Version} ({Path.GetFileName(AssemblyPath()) ?? "?"}) sha256={sha}";
    }

    private static string? AssemblyPath()
    {
        try
        {
            var location = typeof(BuildIdentity).Assembly.Location;
            return string.IsNullOrEmpty(location) ? null : location;
        }
        catch
        {
            return null;
        }
    }

    private static string ComputeSelfSha256()
    {
        try
        {
            var path = AssemblyPath();
            if (path is null || !File.Exists(path)) return "unavailable";
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch
        {
            return "unavailable";
        }
    }
}
