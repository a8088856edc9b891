using System.Runtime.Versioning;
using System.Security.Principal;
namespace RelayTerm.Remote;

/// <summary>Default named-pipe name for daemon ⇄ {tray, editor} IPC. Per-user: derived from the
/// shell's WindowsIdentity.User.Value (never USERPROFILE), so two users cannot contend for one pipe
/// and exhaust its instance quota. A set RELAYTERM_PIPE is the deterministic override — trimmed,
/// used as-is, never suffixed.</summary>
public static class IpcPipeName
{
    public static string Default()
    {
        string? env = Environment.GetEnvironmentVariable("RELAYTERM_PIPE");
        // An override that is set but blank falls through to the derived name.
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
        if (OperatingSystem.IsWindows())
        {
            string? sid = CurrentUserSid();
            // The SID is used so each account gets its own name, e.g. RelayTerm-S-1-5-21-….
            if (!string.IsNullOrEmpty(sid)) return $"RelayTerm-{sid}";
        }
        string? user = Environment.UserName;
        // Used off Windows or when no SID is available; a blank user name falls back to one shared
        // name.
        return !string.IsNullOrEmpty(user) ? $"RelayTerm-{user}" : "RelayTerm-default";
    }

    [SupportedOSPlatform("windows")]
    public static string? CurrentUserSid()
    {
        // Any failure reading the identity returns null, so Default falls back instead of
        // throwing.
        try { using var id = WindowsIdentity.GetCurrent(); return id.User?.Value; }
        catch { return null; }
    }
}
