// Stand-in for the relay's admin REST API (POST /admin/login, GET and HEAD /admin/agents) on
// loopback, listing the stand-in agent. Not the real admin API.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RelayStub;

sealed class AdminApi : IDisposable
{
    private readonly Relay _relay;
    private readonly RelayOptions _options;
    private readonly HttpListener _listener = new();
    private readonly HashSet<string> _tokens = [];

    public AdminApi(Relay relay, RelayOptions options)
    {
        _relay = relay;
        _options = options;
        Port = options.AdminPort != 0 ? options.AdminPort : FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/admin/");
        _listener.Start();
        _ = ServeAsync();
    }

    public int Port { get; }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Answer(context); }
            catch (Exception) { context.Response.StatusCode = 400; }
            context.Response.Close();
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        switch (request.HttpMethod, request.Url!.AbsolutePath)
        {
            case ("POST", "/admin/login"):
                var login = JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd())!.AsObject();
                if (login["username"]?.GetValue<string>() != _options.User || login["password"]?.GetValue<string>() != _options.Password)
                {
                    Write(response, 401, new JsonObject { ["error"] = "用户名或密码错误" });
                    return;
                }
                var token = Guid.NewGuid().ToString("N");
                lock (_tokens) _tokens.Add(token);
                Write(response, 200, new JsonObject { ["token"] = token, ["username"] = _options.User, ["role"] = "admin" });
                return;
            case ("GET" or "HEAD", "/admin/agents"):
                var auth = request.Headers["Authorization"] ?? "";
                bool known;
                lock (_tokens) known = auth.StartsWith("Bearer ") && _tokens.Contains(auth[7..]);
                if (!known) { Write(response, 401, new JsonObject { ["error"] = "未登录" }); return; }
                if (request.HttpMethod == "HEAD") return;
                var controllers = _relay.ControllerNicknames();
                Write(response, 200, new JsonArray(new JsonObject
                {
                    ["machine_id"] = _relay.MachineId, ["code"] = _options.Code, ["owner"] = _options.User,
                    ["protocol_version"] = "2.3.0", ["app_version"] = "relay-stub", ["home_dir"] = _options.HomeDir,
                    ["os"] = Relay.Os, ["cpu"] = Relay.Cpu(), ["mem"] = Relay.Mem(), ["controller_count"] = controllers.Count,
                    ["controllers"] = new JsonArray(controllers.Select(n => (JsonNode?)n).ToArray()),
                    ["payload"] = JsonSerializer.Serialize(new { name = _options.Name }), ["connect_time"] = _relay.ConnectTime,
                }));
                return;
            default:
                response.StatusCode = 404;
                return;
        }
    }

    private static void Write(HttpListenerResponse response, int status, JsonNode body)
    {
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        // Written as UTF-8 text, so error messages read as they are.
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        response.OutputStream.Write(bytes);
    }

    public void Dispose() => _listener.Close();
}
