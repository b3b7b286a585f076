// Stand-in broker server (not a real broker): serves the servers, accounts and symbols of a config
// file (default: broker-servers.json beside the exe) on 127.0.0.1 until the process is ended.
using StandInBroker;

var path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "broker-servers.json");
var host = BrokerHost.Load(File.ReadAllText(path));
host.Start();
Console.WriteLine($"Stand-in broker directory: 127.0.0.1:{host.DirectoryPort}");
foreach (var server in host.Servers)
    Console.WriteLine($"MT{(server.Platform == 0 ? 4 : 5)} {server.Company} / {server.Name}: 127.0.0.1:{server.Port}, accounts " +
        string.Join(", ", server.Accounts.Select(account => account.User)));
Thread.Sleep(Timeout.Infinite);
