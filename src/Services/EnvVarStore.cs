/*
 * Saves environment-variable lists as one JSON file per machine and working directory, named from
 * the machine id and a djb2 hash of the directory. Load, Save and Delete all derive the same path
 * and treat a null cwd as "". With an empty machine id they do nothing or return an empty list.
 * I/O and parse errors are swallowed.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using RelayTerm.Models;

namespace RelayTerm.Services;

/// <summary>
/// Stores env vars locally per machine+cwd. Each file is
/// `%APPDATA%\RelayTerm\envvars\&lt;key&gt;.json` so writes never touch a shared blob.
/// </summary>
public sealed class EnvVarStore
{
    private readonly string _dir;

    public EnvVarStore(string? directory = null)
    {
        _dir = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RelayTerm", "envvars");
        Directory.CreateDirectory(_dir);
    }

    /// <summary>
    /// djb2 over the UTF-8 bytes: start at 5381, then h = h*33 + byte with 64-bit wraparound,
    /// printed as lowercase unpadded hex. For "a" (byte 97): 5381*33 + 97 = 177670, which is
    /// "2b606".
    /// </summary>
    public static string Djb2Hex(string s)
    {
        ulong h = 5381;
        foreach (byte b in Encoding.UTF8.GetBytes(s))
            h = unchecked(h * 33 + b);
        return h.ToString("x");
    }

    // Short stable per-path key: "envVars_<machineId>_<djb2hex(cwd)>".
    private string KeyFor(string machineId, string cwd) =>
        $"envVars_{machineId}_{Djb2Hex(cwd)}";

    private string FilePathFor(string machineId, string cwd) =>
        Path.Combine(_dir, KeyFor(machineId, cwd) + ".json");

    /// <summary>Load env vars for this machine+cwd from disk. Returns empty list on miss/error.</summary>
    public List<EnvVar> Load(string machineId, string cwd)
    {
        if (string.IsNullOrEmpty(machineId)) return new List<EnvVar>();
        var path = FilePathFor(machineId, cwd ?? "");
        if (!File.Exists(path)) return new List<EnvVar>();
        try
        {
            var list = JsonSerializer.Deserialize<List<EnvVar>>(File.ReadAllText(path));
            return list ?? new List<EnvVar>();
        }
        catch
        {
            return new List<EnvVar>();
        }
    }

    public void Delete(string machineId, string cwd)
    {
        if (string.IsNullOrEmpty(machineId)) return;
        try { File.Delete(FilePathFor(machineId, cwd ?? "")); }
        catch { }
    }

    /// <summary>Save env vars locally for this machine+cwd.</summary>
    public void Save(string machineId, string cwd, IList<EnvVar> envs)
    {
        if (string.IsNullOrEmpty(machineId)) return;
        var path = FilePathFor(machineId, cwd ?? "");
        var payload = new List<EnvVar>();
        // Entries with a null or empty key are skipped, keys are trimmed, and null values become
        // "", so every saved entry holds non-null strings.
        foreach (var e in envs)
            if (!string.IsNullOrEmpty(e.Key))
                payload.Add(new EnvVar { Key = e.Key.Trim(), Value = e.Value ?? "" });

        try
        {
            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
            // An empty list still writes "[]" rather than removing the file. Only Delete removes
            // it.
            File.WriteAllText(path, json);
        }
        catch { }
    }
}
