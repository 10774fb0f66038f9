// Stand-in console server for EvvoDex's cloud (Google Sheets + token endpoint) and update share.
// Usage: dotnet run --project stubs/CloudStandIn -- [--port 8765] [--data cloud.json]
//        [--share ./share] [--share-token YOUR_SHARE_TOKEN] [--spreadsheet YOUR_SPREADSHEET_ID]
using CloudStandIn;

string Arg(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var port = int.Parse(Arg("--port", "8765"));
using var server = new CloudServer(port, Arg("--data", "cloud.json"), Arg("--share", "share"),
    Arg("--share-token", "YOUR_SHARE_TOKEN"), Arg("--spreadsheet", "YOUR_SPREADSHEET_ID"));
server.Start();
Console.WriteLine($"Cloud stand-in on {server.BaseUrl} (token endpoint {server.BaseUrl}/token). Ctrl+C to stop.");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
