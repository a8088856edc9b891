/*
 * Logs in to the admin HTTP endpoint, keeps the returned bearer token in memory, and uses it to
 * fetch a deduplicated agent list. LoginAsync must succeed before FetchAgentsAsync, which throws
 * while not logged in. The token counts as expired 23 hours after login, and a 401 from the agent
 * list clears the session the way Logout does. Login reports failure as a tuple with a message,
 * while FetchAgentsAsync throws. Every request shares one HttpClient with a 10-second timeout.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;
using RelayTerm.Models;

namespace RelayTerm.Services;

/// <summary>
/// Admin REST API client for listing agents (HTTP/TCP 8080).
///
/// The login token is held only in this instance.
/// </summary>
public sealed class AdminApiClient : IDisposable
{
    private readonly HttpClient _http;
    private string? _token;
    /// <summary>
    /// MinValue keeps IsLoggedIn false until a successful login sets a real expiry.
    /// </summary>
    private DateTime _tokenExpiry = DateTime.MinValue;

    public string ServerHost { get; private set; } = "";
    public int AdminPort { get; private set; } = 8080;
    public string CurrentUsername { get; private set; } = "";
    public string CurrentRole { get; private set; } = "";

    /// <summary>
    /// Decided locally from the expiry set at login, with no call to the server.
    /// </summary>
    public bool IsLoggedIn => _token is not null && DateTime.UtcNow < _tokenExpiry;

    /// <summary>
    /// Test seam: supplies the HTTP handler (e.g. an in-memory one that serves the Agent
    /// list) so a real `AdminApiClient` can be driven without the network.
    /// Production passes nothing.
    /// </summary>
    public AdminApiClient(HttpMessageHandler? messageHandler = null)
    {
        // Without a supplied handler, requests go direct and bypass any system proxy.
        var handler = messageHandler ?? new HttpClientHandler
        {
            UseProxy = false,
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }

    public void Dispose() => _http.Dispose();

    public async Task<(bool Success, string ErrorMessage)> LoginAsync(
        string serverHost, int adminPort, string username, string password,
        CancellationToken ct = default)
    {
        // Host and port are stored before the request, so they change even when login fails.
        // FetchAgentsAsync reuses them.
        ServerHost = serverHost;
        AdminPort = adminPort;
        var url = $"http://{serverHost}:{adminPort}/admin/login";
        try
        {
            var req = new LoginRequest { Username = username, Password = password };
            using var resp = await _http.PostAsJsonAsync(url, req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                return (false, $"HTTP {(int)resp.StatusCode}: {Truncate(body, 200)}");
            }

            var login = await resp.Content.ReadFromJsonAsync<LoginResponse>(ct);
            // A success status with no body or an empty token still counts as failure. Any earlier
            // token is left as it was.
            if (login is null || string.IsNullOrEmpty(login.Token))
                return (false, "服务器返回为空");

            _token = login.Token;
            _tokenExpiry = DateTime.UtcNow.AddHours(23); // server TTL 24h, renew slightly earlier
            // Falls back to the name the user typed when the server omits it.
            CurrentUsername = login.Username ?? username;
            CurrentRole = login.Role ?? "";
            return (true, "");
        }
        catch (HttpRequestException ex)
        {
            return (false, "网络错误: " + ex.Message);
        }
        catch (TaskCanceledException)
        {
            return (false, "请求超时");
        }
        catch (Exception ex)
        {
            return (false, ex.GetType().Name + ": " + ex.Message);
        }
    }

    public void Logout()
    {
        _token = null;
        _tokenExpiry = DateTime.MinValue;
        CurrentUsername = "";
        CurrentRole = "";
    }

    public async Task<List<HostInfo>> FetchAgentsAsync(CancellationToken ct = default)
    {
        if (!IsLoggedIn) throw new InvalidOperationException("未登录或 token 已过期");
        var url = $"http://{ServerHost}:{AdminPort}/admin/agents";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token!);
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            // A 401 drops the session, so IsLoggedIn turns false and the caller must log in again
            // before the next fetch.
            if (resp.StatusCode == HttpStatusCode.Unauthorized) Logout();
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"HTTP {(int)resp.StatusCode}: {Truncate(body, 200)}");
        }

        var list = await resp.Content.ReadFromJsonAsync<List<HostInfo>>(ct) ?? new List<HostInfo>();
        // Dedup by machine id (falling back to the code) — the backend can return
        // duplicate entries; the last entry for each key wins.
        var seen = new HashSet<string>();
        var dedup = new List<HostInfo>(list.Count);
        // Walking backwards means the first successful Add for each key is its last occurrence,
        // and the Reverse afterwards restores server order. Example: keys A, B, A keep the third
        // and second entries, and the result is B then the later A.
        for (int i = list.Count - 1; i >= 0; --i)
        {
            var key = list[i].MachineId.Length > 0 ? list[i].MachineId : list[i].Code;
            if (seen.Add(key)) dedup.Add(list[i]);
        }
        dedup.Reverse();

        return dedup;
    }

    /// <summary>
    /// Fire-and-forget warm-up of the AdminApiClient connection. Safe to
    /// call from App startup; never throws.
    /// </summary>
    public void WarmUp(string serverHost, int adminPort)
    {
        // The response is discarded and every error, including the 5-second cancellation, is
        // swallowed, so the caller never sees the outcome. Host and port are not stored.
        _ = Task.Run(async () =>
        {
            try
            {
                var url = $"http://{serverHost}:{adminPort}/admin/agents";
                using var req = new HttpRequestMessage(HttpMethod.Head, url);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                _ = await _http.SendAsync(req, cts.Token);
            }
            catch { }
        });
    }

    /// <summary>
    /// Null or empty gives "". Longer strings are cut to max characters plus an ellipsis, so a
    /// 250-character body becomes 200 characters and "…".
    /// </summary>
    private static string Truncate(string s, int max) =>
        string.IsNullOrEmpty(s) ? "" : (s.Length > max ? s[..max] + "…" : s);

    // ------------------------------------------------------------------
    // DTOs
    // ------------------------------------------------------------------

    private sealed class LoginRequest
    {
        /// <summary>
        /// Posted as a JSON object with "username" and "password" keys.
        /// </summary>
        [JsonPropertyName("username")] public string Username { get; set; } = "";
        [JsonPropertyName("password")] public string Password { get; set; } = "";
    }

    private sealed class LoginResponse
    {
        /// <summary>
        /// Every field is nullable, so a missing field deserializes to null and LoginAsync applies
        /// its fallbacks.
        /// </summary>
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("username")] public string? Username { get; set; }
        [JsonPropertyName("role")] public string? Role { get; set; }
    }
}
