/*
 * Holds connection defaults and remembered login details, stored as JSON in settings.json under
 * the roaming app-data folder. Load always returns an instance, falling back to defaults when the
 * file is missing or unreadable, and records the path that Save writes to. An instance built any
 * other way has no path, so its Save does nothing. The password is plain text only in memory and
 * reaches the file through ProtectedLastPassword.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RelayTerm.Services;

/// <summary>
/// Connection defaults persisted under `%APPDATA%\RelayTerm\settings.json`.
/// </summary>
public sealed class AppSettings
{
    // In-memory only — never written to settings.json.
    [JsonIgnore]
    public string? PendingLoginPassword { get; set; }

    [JsonPropertyName("server_host")]
    public string ServerHost { get; set; } = ServerCatalog.DefaultHost;
    [JsonPropertyName("admin_port")]
    public int AdminPort { get; set; } = 8080;
    [JsonPropertyName("quic_port")]
    public int QuicPort { get; set; } = 9090;
    // The username whose account owns the agent list.
    [JsonPropertyName("last_username")]
    public string LastUsername { get; set; } = "";
    // In memory in plain text; settings.json holds it only as ProtectedLastPassword.
    [JsonIgnore]
    public string LastPassword { get; set; } = "";
    // The password encrypted for this Windows user (DPAPI), as base64. Elsewhere, and for a value
    // this user can't decrypt, no password is remembered.
    [JsonPropertyName("last_password")]
    public string ProtectedLastPassword
    {
        // Computed on every read, so each Save encrypts the current LastPassword again.
        get => OperatingSystem.IsWindows() && LastPassword.Length > 0
            ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(LastPassword), null, DataProtectionScope.CurrentUser))
            : "";
        set
        {
            // Malformed base64 also ends up in the catch. A bad field then clears the password
            // instead of making deserialization throw and Load fall back to full defaults.
            try
            {
                LastPassword = OperatingSystem.IsWindows() && value.Length > 0
                    ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser))
                    : "";
            }
            catch { LastPassword = ""; }
        }
    }
    [JsonPropertyName("last_nickname")]
    public string LastNickname { get; set; } = "";
    // Last pairing code
    [JsonPropertyName("last_pair_code")]
    public string LastPairCode { get; set; } = "";

    // Machines and agents the user has personally connected to from this
    // device.
    [JsonPropertyName("confirmed_machines")]
    public List<string> ConfirmedMachines { get; set; } = new();
    [JsonPropertyName("confirmed_agent_codes")]
    public List<string> ConfirmedAgentCodes { get; set; } = new();

    /// <summary>
    /// Set only by Load. While it is empty, Save is a no-op.
    /// </summary>
    [JsonIgnore]
    private string _filePath = "";

    public static AppSettings Load()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RelayTerm");
        // Creating the folder here means Save can write without checking for it.
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "settings.json");
        AppSettings s;
        if (File.Exists(path))
        {
            try
            {
                var json = File.ReadAllText(path);
                // A file holding the literal JSON null also yields defaults.
                s = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
            catch
            {
                s = new AppSettings();
            }
        }
        else
        {
            s = new AppSettings();
        }
        // Assigned after deserialization, because the serializer creates the instance and has no
        // path to give it.
        s._filePath = path;
        return s;
    }

    public void Save()
    {
        if (string.IsNullOrEmpty(_filePath)) return;
        try
        {
            var opts = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(this, opts);
            // Rewrites the whole file. I/O errors are swallowed, so a failed save is never
            // reported to the caller.
            File.WriteAllText(_filePath, json);
        }
        catch { }
    }
}
