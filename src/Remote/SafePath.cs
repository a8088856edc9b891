using System.Text;

namespace RelayTerm.Remote;

/// <summary>
/// Remote path normalization plus lexical, roots-aware path jailing, for every
/// path anticipated by the protocol.
///
/// Two platform flavours, single shared grammar:
/// - <see cref="PathStyle.Posix"/> — absolute paths start with <c>/</c>, the
///   separator is <c>/</c>, and matching is case-sensitive.
/// - <see cref="PathStyle.Windows"/> — UNC shares (<c>\\host\share</c>) are
///   preferred, drive-letter paths (<c>C:\</c>) are accepted, separators
///   collapse to <c>\</c>, and matching is ordinal-case-insensitive.
///
/// <para>
/// <see cref="DetectStyle"/> classifies a path by the <b>path string itself</b>,
/// not the host OS running the app. The overloads without an explicit style use
/// <see cref="DefaultStyle"/>; pass an explicit style to handle a sidecar
/// hosted on another platform.
/// </para>
///
/// Always lexical — no symlink resolution is performed.
/// Wire-side path field caps fall out naturally: 4096 maximum bytes (UTF-8)
/// at sidecar protocol ingress.
///
/// Rejected explicitly:
/// - <c>..</c> segments at any position,
/// - relative inputs (not absolute in the given style),
/// - empty or <c>NUL</c>-containing inputs.
/// </summary>
public static class SafePath
{
    /// <summary>The maximum byte length of a normalized path on the wire.</summary>
    public const int MaxPathBytes = 4096;

    /// <summary>
    /// Platform path style. Detection is purely syntactic — see
    /// <see cref="DetectStyle"/> for the rules and the inevitable
    /// bare-<c>C:</c> tie-break.
    /// </summary>
    public enum PathStyle
    {
        Windows,
        Posix,
    }

    /// <summary>
    /// The default path style for the running OS. Used by every overload that
    /// takes no explicit style.
    /// </summary>
    public static PathStyle DefaultStyle { get; } =
        OperatingSystem.IsWindows() ? PathStyle.Windows : PathStyle.Posix;

    private static StringComparison ComparisonFor(PathStyle style) =>
        style == PathStyle.Windows
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    /// <summary>
    /// Ordinal ignore-case comparer on Windows, ordinal on POSIX. Use for any
    /// dictionary keyed on remote paths so the ASCII-fold rules match the rest
    /// of the grammar.
    /// </summary>
    public static StringComparer ComparerFor(PathStyle style) =>
        style == PathStyle.Windows
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    /// <summary>Default-style comparer. Prefer the explicit-style overload.</summary>
    public static StringComparer DefaultComparer => ComparerFor(DefaultStyle);

    /// <summary>
    /// Detect a path's style from its syntactic form. Independent of the
    /// host OS so the client can correctly handle a Windows sidecar path
    /// supplied from a macOS desktop, and vice versa.
    ///
    /// Rules:
    /// - Leading <c>/</c> → <see cref="PathStyle.Posix"/> (Unix absolute).
    /// - Leading <c>\\</c> → <see cref="PathStyle.Windows"/> (UNC share).
    /// - Starts with <c>X:</c> (any-case drive letter) →
    ///   <see cref="PathStyle.Windows"/>.
    /// - Anything else falls back to the running OS style.
    /// </summary>
    public static PathStyle DetectStyle(string absolutePath)
    {
        if (absolutePath.StartsWith('/'))
        {
            return PathStyle.Posix;
        }

        if (absolutePath.StartsWith("\\\\", StringComparison.Ordinal))
        {
            return PathStyle.Windows;
        }

        // A drive-letter prefix alone decides the style, so "C:" and "C:foo" report Windows even
        // though SplitRoot later treats them as relative.
        if (absolutePath.Length >= 2
            && char.IsLetter(absolutePath[0])
            && absolutePath[1] == ':')
        {
            return PathStyle.Windows;
        }

        return DefaultStyle;
    }

    /// <summary>
    /// Normalize a raw path string using <see cref="DefaultStyle"/>.
    /// </summary>
    public static string Normalize(string raw) => Normalize(raw, DefaultStyle);

    /// <summary>
    /// Lexical normalization with an explicit path style. Expands a leading
    /// <c>~</c>, collapses separators, drops <c>.</c> segments and rejects
    /// <c>..</c>, relative inputs and over-long results.
    /// </summary>
    public static string Normalize(string raw, PathStyle style)
    {
        if (string.IsNullOrEmpty(raw) || raw.IndexOf('\0') >= 0)
        {
            throw RemoteProtocolException.InvalidRequest("Path is empty or contains NUL");
        }

        var sep = style == PathStyle.Windows ? '\\' : '/';
        // Tilde expansion runs before the absolute-path check, so "~/x" passes only when a home
        // directory is found. If none is found, the raw "~" form stays relative and is rejected.
        var expanded = ExpandTilde(raw, style);
        if (style == PathStyle.Windows)
        {
            // Forward slashes are folded before SplitRoot, so "C:/x" and "//host/share" are
            // recognised as Windows roots.
            expanded = expanded.Replace('/', '\\');
        }

        var (root, rest) = SplitRoot(expanded, style);
        if (root is null)
        {
            throw RemoteProtocolException.InvalidRequest("Path must be absolute");
        }

        var parts = new List<string>();
        foreach (var part in rest.Split(sep))
        {
            // Empty components from doubled separators and "." components are dropped. For
            // example, "/a//./b" normalizes to "/a/b".
            if (part.Length == 0 || part == ".")
            {
                continue;
            }

            // ".." is rejected outright rather than resolved. Lexical resolution could not account
            // for symlinks and could step outside a jail root.
            if (part == "..")
            {
                throw RemoteProtocolException.InvalidRequest("Path must not contain '..'");
            }

            parts.Add(part);
        }

        // When there are no components, the bare root is returned. For example, "/./" gives "/",
        // and "C:\\" stays "C:\\" with its trailing separator.
        var joined = parts.Count == 0
            ? root
            : root + string.Join(sep, parts);

        // The limit counts UTF-8 bytes, not chars. A path of 2048 two-byte characters is already
        // at the 4096-byte cap.
        if (Encoding.UTF8.GetByteCount(joined) > MaxPathBytes)
        {
            throw RemoteProtocolException.InvalidRequest("Path exceeds 4096 bytes");
        }

        return joined;
    }

    /// <summary>
    /// Best-effort normalization; <see langword="null"/> when the input fails
    /// any of the grammar rules. Uses <see cref="DefaultStyle"/>.
    /// </summary>
    public static string? TryNormalize(string raw)
    {
        return TryNormalize(raw, DefaultStyle);
    }

    /// <summary>
    /// Best-effort normalization with an explicit style; <see langword="null"/>
    /// when the input fails any of the grammar rules. See also
    /// <see cref="Normalize(string, PathStyle)"/> for the strict variant.
    /// </summary>
    public static string? TryNormalize(string raw, PathStyle style)
    {
        try
        {
            return Normalize(raw, style);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The first root in <paramref name="roots"/> that <paramref name="path"/>
    /// falls under, or <see langword="null"/> when <paramref name="path"/> is outside
    /// every root — the lexical jail check. Defaults to
    /// <see cref="EndpointPolicy.AllowedRoots"/>; a session passes its own effective
    /// roots list so the operator's override takes effect. Uses
    /// <see cref="DefaultStyle"/>: case-insensitive on Windows, case-sensitive on
    /// POSIX. Returns the normalized root string so the caller can reconstruct
    /// the child-relative path.
    /// </summary>
    public static string? ContainingRoot(
        string path,
        IReadOnlyList<string>? roots = null)
    {
        return ContainingRoot(path, roots ?? EndpointPolicy.AllowedRoots, DefaultStyle);
    }

    /// <summary>
    /// Style-explicit variant of <see cref="ContainingRoot"/>. Both the candidate
    /// roots and <paramref name="path"/> are normalized with the same style so
    /// case/separator comparisons are consistent within the session.
    /// </summary>
    public static string? ContainingRoot(
        string path,
        IReadOnlyList<string> roots,
        PathStyle style)
    {
        // Any path that fails normalization (relative, "..", NUL, too long) is treated as outside
        // every root rather than throwing.
        var normalized = TryNormalize(path, style);
        if (normalized is null)
        {
            return null;
        }

        var parts = SplitComponents(normalized, style);
        var comparison = ComparisonFor(style);
        // Roots are tried in list order and the first match wins. With nested roots such as "/"
        // and "/home", the earlier entry is returned.
        foreach (var root in roots)
        {
            // A malformed or relative root entry is skipped rather than failing the check, so one
            // bad configured root cannot block access under the others.
            var r = TryNormalize(root, style);
            if (r is null)
            {
                continue;
            }

            var rparts = SplitComponents(r, style);
            // A root deeper than the path can never contain it, and the check also keeps parts[i]
            // in range in the loop below.
            if (rparts.Length > parts.Length)
            {
                continue;
            }

            // Matching whole components rather than string prefixes means root "/home/al" does not
            // contain "/home/alice".
            bool match = true;
            for (int i = 0; i < rparts.Length; i++)
            {
                if (!string.Equals(rparts[i], parts[i], comparison))
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                return r;
            }
        }

        return null;
    }

    /// <summary>
    /// Normalize <paramref name="raw"/> and require it to lie inside one of
    /// <paramref name="roots"/>. Throws
    /// <see cref="RemoteProtocolException.InvalidRequest"/> otherwise. Defaults
    /// to <see cref="EndpointPolicy.AllowedRoots"/>.
    /// </summary>
    public static string RequireInsideRoot(
        string raw,
        IReadOnlyList<string>? roots = null)
    {
        var normalized = Normalize(raw);
        // ContainingRoot normalizes again with DefaultStyle. Passing the already-normalized string
        // is harmless because normalization is idempotent.
        if (ContainingRoot(normalized, roots) is null)
        {
            throw RemoteProtocolException.InvalidRequest("Path is outside every allowed root");
        }

        return normalized;
    }

    /// <summary>
    /// <paramref name="path"/> expressed relative to <paramref name="root"/>,
    /// using <c>/</c> as the separator regardless of local OS.
    /// Throws if <paramref name="path"/> is not under <paramref name="root"/>.
    /// </summary>
    public static string RelativeToRoot(string root, string path)
    {
        return RelativeToRoot(root, path, DefaultStyle);
    }

    /// <summary>Style-explicit variant.</summary>
    public static string RelativeToRoot(string root, string path, PathStyle style)
    {
        var normalizedRoot = Normalize(root, style);
        var normalizedPath = Normalize(path, style);
        var rootParts = SplitComponents(normalizedRoot, style);
        var pathParts = SplitComponents(normalizedPath, style);
        var comparison = ComparisonFor(style);

        // Equal lengths mean the path is the root itself, and an empty relative string is
        // returned.
        if (pathParts.Length < rootParts.Length)
        {
            throw RemoteProtocolException.InvalidRequest("Path is not below the root");
        }

        for (int i = 0; i < rootParts.Length; i++)
        {
            if (!string.Equals(rootParts[i], pathParts[i], comparison))
            {
                throw RemoteProtocolException.InvalidRequest("Path is not below the root");
            }
        }

        var tail = pathParts.Skip(rootParts.Length);
        // The result always uses '/', whatever the style. For example, root "C:\\Data" and path
        // "C:\\Data\\a\\b" give "a/b", which JoinRelative accepts back.
        return string.Join('/', tail);
    }

    /// <summary>
    /// Compose a server-validated relative path (as produced by
    /// <see cref="RelativeToRoot"/>) back onto the original root, using
    /// <see cref="DefaultStyle"/>.
    /// </summary>
    public static string JoinRelative(string root, string relative)
    {
        return JoinRelative(root, relative, DefaultStyle);
    }

    /// <summary>Style-explicit variant.</summary>
    public static string JoinRelative(string root, string relative, PathStyle style)
    {
        if (relative.IndexOf('\0') >= 0)
        {
            throw RemoteProtocolException.InvalidRequest("Relative path contains NUL");
        }

        var normalizedRoot = Normalize(root, style);
        var sep = style == PathStyle.Windows ? '\\' : '/';
        // Both separators are accepted in the relative part, so a relative path produced on either
        // platform splits the same way.
        var rel = relative.Replace('\\', '/');
        // RemoveEmptyEntries drops doubled or trailing separators, so "a//b/" yields the parts "a"
        // and "b".
        var parts = rel.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var safeParts = new List<string>(parts.Length);
        foreach (var part in parts)
        {
            if (part == ".")
            {
                continue;
            }

            if (part == "..")
            {
                throw RemoteProtocolException.InvalidRequest("Relative path must not contain '..'");
            }

            // On Windows a ':' inside a component could name a drive or an alternate data stream.
            // For example, "x\\C:y" would otherwise compose a second drive specifier into the
            // path.
            if (style == PathStyle.Windows && part.Contains(':'))
            {
                throw RemoteProtocolException.InvalidRequest("Relative path must not contain ':'");
            }

            safeParts.Add(part);
        }

        var composed = safeParts.Count == 0
            ? normalizedRoot
            : (normalizedRoot.EndsWith(sep) ? normalizedRoot : normalizedRoot + sep) + string.Join(sep, safeParts);

        // The byte limit is checked again because appending components can push a valid root past
        // the wire cap.
        if (Encoding.UTF8.GetByteCount(composed) > MaxPathBytes)
        {
            throw RemoteProtocolException.InvalidRequest("Path exceeds 4096 bytes");
        }

        return composed;
    }

    private static string ExpandTilde(string raw, PathStyle style)
    {
        if (raw.Length == 0 || raw[0] != '~')
        {
            return raw;
        }

        // "~user" forms are left as they are, so they later fail the absolute-path check.
        if (raw.Length > 1 && raw[1] != '/' && raw[1] != '\\')
        {
            // Only ~, ~/..., or ~\... forms are expanded.
            return raw;
        }

        // Style decides which env var fetches the user's home. A POSIX path
        // running on a Windows host (or the other way round) won't have the
        // matching env var; fall back to GetFolderPath(UserProfile).
        var home = style == PathStyle.Windows
            ? Environment.GetEnvironmentVariable("USERPROFILE")
            : Environment.GetEnvironmentVariable("HOME");

        if (string.IsNullOrEmpty(home))
        {
            home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        if (string.IsNullOrEmpty(home))
        {
            return raw;
        }

        // The text after '~' keeps its leading separator. With home "/home/u", "~/x" becomes
        // "/home/u/x".
        return raw.Length == 1 ? home : home + raw[1..];
    }

    /// <summary>
    /// Split off the leading root. Returns <c>(root, remainder)</c>:
    /// <list type="bullet">
    /// <item><c>(null, raw)</c> when the input is relative;</item>
    /// <item><c>("/", "rest")</c> for POSIX absolute paths;</item>
    /// <item><c>("\\\\host\\share\\", "rest")</c> for UNC paths;</item>
    /// <item><c>("C:\\", "rest")</c> for drive-letter paths.</item>
    /// </list>
    /// </summary>
    private static (string? Root, string Remainder) SplitRoot(string p, PathStyle style)
    {
        if (style == PathStyle.Posix)
        {
            if (!p.StartsWith('/'))
            {
                return (null, p);
            }

            return ("/", p[1..]);
        }

        if (p.StartsWith("\\\\", StringComparison.Ordinal))
        {
            // A run of extra backslashes after the leading pair is skipped, so "\\\\\\host\\share"
            // yields the same root as "\\\\host\\share".
            var afterHead = p[2..].TrimStart('\\');
            var segments = afterHead.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            // A UNC path needs both host and share. "\\\\host" alone or "\\\\host\\" counts as
            // relative, and Normalize then rejects it.
            if (segments.Length < 2)
            {
                return (null, p);
            }

            var root = "\\\\" + segments[0] + "\\" + segments[1] + "\\";
            var rest = string.Join("\\", segments.Skip(2));
            return (root, rest);
        }

        // Drive letter + colon + backslash (case-insensitive letter).
        if (p.Length >= 3
            && char.IsLetter(p[0])
            && p[1] == ':'
            && p[2] == '\\')
        {
            // The drive letter is upper-cased so "c:\\x" and "C:\\x" normalize to the same string.
            // This keeps dictionary keys and root comparisons stable.
            char drive = char.ToUpperInvariant(p[0]);
            var root = drive + ":\\";
            return (root, p[3..]);
        }

        return (null, p);
    }

    /// <summary>
    /// Decompose a normalized absolute path into a per-style component list:
    /// <list type="bullet">
    /// <item>POSIX <c>/etc/wayfire</c> → <c>["/", "etc", "wayfire"]</c>;</item>
    /// <item>Windows UNC <c>\\h\s\a</c> → <c>["\\h\s", "a"]</c>;</item>
    /// <item>Windows drive <c>C:\Users</c> → <c>["C:", "Users"]</c>.</item>
    /// </list>
    /// </summary>
    private static string[] SplitComponents(string normalized, PathStyle style)
    {
        var (root, rest) = SplitRoot(normalized, style);
        if (root is null)
        {
            // This branch is reached only for input that did not come from Normalize with the same
            // style. The whole string then becomes a single component.
            return new[] { normalized };
        }

        var sep = style == PathStyle.Windows ? '\\' : '/';
        var parts = rest.Split(sep, StringSplitOptions.RemoveEmptyEntries);
        var components = new string[parts.Length + 1];
        // For Windows roots ("C:\" / "\\host\share\") drop the trailing
        // separator on the root component so it reads as "C:". POSIX
        // roots are constant "/" (trailing-trim would yield "").
        components[0] = style == PathStyle.Windows ? root.TrimEnd('\\') : "/";
        Array.Copy(parts, 0, components, 1, parts.Length);
        return components;
    }
}
