// Stand-in for SQL Server: listens on 127.0.0.1 and answers each TDS connection on its own thread.
// Usage: SqlServer --port 1433 --data <folder> [--init <database>=<script.sql>]...
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

int port = 1433;
string data = "data";
var inits = new List<string[]>();
for (int i = 0; i + 1 < args.Length; i += 2)
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": data = args[i + 1]; break;
        case "--init": inits.Add(args[i + 1].Split('=', 2)); break;
        default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
    }
Directory.CreateDirectory(data);
var engine = new Engine(data);
foreach (var init in inits) engine.Init(init[0], init[1]);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("SqlServer stand-in listening on 127.0.0.1," + port);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new TdsConnection(engine, client).Run()) { IsBackground = true }.Start();
}
