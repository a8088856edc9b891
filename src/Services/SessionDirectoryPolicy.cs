/*
 * Decides which remote directories are occupied by running terminal sessions and picks a default
 * directory. Paths are compared only after Normalize reduces them to one canonical form for the
 * remote OS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RelayTerm.Net;

namespace RelayTerm.Services;

/// <summary>The session-directory browser policy, kept free of UI types so the
/// contract is testable without a window.</summary>
public sealed class SessionDirectoryPolicy
{
    private readonly string home, os, clientId, controllerId;

    public SessionDirectoryPolicy(string home, string os, string clientId, string controllerId)
    {
        this.home = home;
        this.os = os;
        this.clientId = clientId;
        this.controllerId = controllerId;
    }

    public string Normalize(string path)
    {
        // Empty, "~" and "." all mean home. For "~/x" (or "~\x" on Windows), the text after the
        // '~' is appended to home stripped of any trailing '/'.
        if (string.IsNullOrWhiteSpace(path) || path == "~" || path == ".") path = home;
        else if (path.StartsWith("~/") || (os == "windows" && path.StartsWith("~\\"))) path = home.TrimEnd('/') + path.Substring(1);
        if (os == "windows") path = path.Replace('\\', '/');
        // The leading "//" (a UNC path on Windows) or "/" is saved separately, because Split drops
        // empty segments.
        var prefix = os == "windows" && path.StartsWith("//") ? "//" : path.StartsWith('/') ? "/" : "";
        var parts = new List<string>();
        foreach (var seg in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (seg == ".") continue;
            // A ".." at the root is dropped rather than rejected, so "/../a" becomes "/a".
            if (seg == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); continue; }
            parts.Add(seg);
        }
        var joined = prefix + string.Join('/', parts);
        // A bare drive gets a trailing slash, so "C:" and "C:/" compare equal.
        if (os == "windows" && parts.Count == 1 && parts[0].EndsWith(':')) joined += "/";
        // Windows paths are upper-cased for case-insensitive comparison. For example,
        // "c:\Users\..\tmp" becomes "c:/Users/../tmp", then the parts c: and tmp, giving "C:/TMP".
        return os == "windows" ? joined.ToUpperInvariant() : joined;
    }

    /// <summary>
    /// A session with a client id is judged by that id alone. Only when it has none does the
    /// controller id decide, and an empty controller id never matches.
    /// </summary>
    public bool IsMine(PtyInfo p) => p.ClientId.Length > 0
        ? p.ClientId == clientId
        : p.ControllerId.Length > 0 && p.ControllerId == controllerId;

    public List<PtyInfo> Occupants(string path, IEnumerable<PtyInfo> sessions)
        => sessions.Where(p => p.State == "running" && Normalize(p.Cwd) == Normalize(path)).ToList();

    public bool OccupiedByOthers(string path, IEnumerable<PtyInfo> sessions)
        => Occupants(path, sessions).Any(p => !IsMine(p));

    /// <summary>
    /// Returns the first non-empty candidate where no other client has a running session, or ""
    /// when every candidate is taken. This client's own sessions never block a directory.
    /// </summary>
    public string ChooseDefault(IEnumerable<string> candidates, IEnumerable<PtyInfo> sessions)
        => candidates.FirstOrDefault(p => p.Length > 0 && !OccupiedByOthers(p, sessions)) ?? "";
}
