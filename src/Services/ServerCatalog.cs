/*
 * Lists the named relay servers and maps what the user enters to the host string kept in settings.
 * The input may be a name, the "Name (Host)" display text, or a host.
 */
using System.Collections.ObjectModel;

namespace RelayTerm.Services;

/// <summary>
/// Named relay nodes. Persisted settings stay keyed by the resolved <c>Host</c> string so
/// saved credentials / pairing codes remain valid.
/// </summary>
public sealed record ServerEntry(string Name, string Host)
{
    /// <summary>
    /// Resolve accepts this form too, so text shown as Display maps back to its Host.
    /// </summary>
    public string Display => $"{Name} ({Host})";
}

public static class ServerCatalog
{
    /// <summary>The built-in default host.</summary>
    public const string DefaultHost = "203.0.113.10";

    public static IReadOnlyList<ServerEntry> Entries { get; } = new ReadOnlyCollection<ServerEntry>(new[]
    {
        new ServerEntry("中国大陆", "203.0.113.20"),
        new ServerEntry("东京", DefaultHost),
        new ServerEntry("东京备用", "203.0.113.30"),
    });

    /// <summary>The stored host for the entry whose <see cref="ServerEntry.Name"/>,
    /// <see cref="ServerEntry.Display"/>, or <see cref="ServerEntry.Host"/> matches
    /// <paramref name="input"/> (trimmed); otherwise the input verbatim so a custom or
    /// hand-typed host keeps being used exactly as entered.</summary>
    public static string Resolve(string input)
    {
        var trimmed = input.Trim();
        var match = Entries.FirstOrDefault(e =>
            trimmed == e.Name || trimmed == e.Display || trimmed == e.Host);
        return match?.Host ?? trimmed;
    }
}
