// Stand-in relay: starts Relay (relay server + one agent) and its admin API on loopback, then
// takes commands on standard input so a person trying the client can drop connections and take
// the agent offline. Not the real relay server.
using RelayStub;

var options = new RelayOptions();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    var value = args[i + 1];
    options = args[i] switch
    {
        "--port" => options with { Port = int.Parse(value) },
        "--admin-port" => options with { AdminPort = int.Parse(value) },
        "--user" => options with { User = value },
        "--password" => options with { Password = value },
        "--code" => options with { Code = value },
        "--limit" => options with { ControllerLimit = int.Parse(value) },
        "--home" => options with { HomeDir = Path.GetFullPath(value) },
        "--name" => options with { Name = value },
        _ => throw new ArgumentException($"unknown option {args[i]}"),
    };
}

await using var relay = new Relay(options);
relay.Start();
Console.WriteLine($"relay 127.0.0.1:{relay.Port}, admin http://127.0.0.1:{relay.AdminPort}/admin/, " +
                  $"user {options.User} / {options.Password}, pairing code {options.Code}, home {options.HomeDir}");
Console.WriteLine("commands: drop (close every control connection), offline, online, quit");
while (Console.ReadLine() is { } line)
{
    switch (line.Trim())
    {
        case "drop": relay.DropControllers(); break;
        case "offline": relay.SetAgentOnline(false); break;
        case "online": relay.SetAgentOnline(true); break;
        case "quit": return;
    }
}
// No console (started in the background): run until stopped.
await Task.Delay(Timeout.Infinite);
