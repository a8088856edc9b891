/*
 * Parses one JSON row and returns its string "name" when that name is non-empty. A non-object
 * root, a missing, non-string or empty name, or invalid JSON all give null instead of throwing.
 */
using System.Text.Json;

namespace RelayTerm.Services;

/// <summary>
/// Pure parser for an `/admin/agents` row: extracts the user's chosen machine
/// label from a nullable `name`.
/// </summary>
public static class AgentDisplayName
{
    /// <summary>The label when `data` carries a non-null non-empty
    /// string `name`; null for absent/null/empty or a malformed row.</summary>
    public static string? FromPayload(string? data)
    {
        if (string.IsNullOrEmpty(data)) return null;
        try
        {
            using var doc = JsonDocument.Parse(data);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // The kind check must come first: GetString throws for numbers or objects, and that
            // exception is not a JsonException.
            if (!doc.RootElement.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String)
                return null;
            var label = name.GetString();
            return string.IsNullOrEmpty(label) ? null : label;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
