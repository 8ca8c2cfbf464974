// Stand-in for Microsoft SQL Server: a TDS server on 127.0.0.1 that keeps its data in one SQLite
// file. Usage: SqlServer --port <port> --db <file> <script.sql>...
using System.Net;
using System.Net.Sockets;
using System.Text;
using SqlServerStandIn;

int port = 1433;
string file = "priceupdater.db";
var scripts = new List<string>();
for (int i = 0; i < args.Length; i++)
{
  if (args[i] == "--port") port = int.Parse(args[++i]);
  else if (args[i] == "--db") file = args[++i];
  else scripts.Add(args[i]);
}

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
Session.ConnectionString = "Data Source=" + file + ";Pooling=False";
Session.RunScript("");
foreach (var script in scripts)
{
  Session.RunScript(File.ReadAllText(script));
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Listening on 127.0.0.1:{port}");
for (;;)
{
  var client = listener.AcceptTcpClient();
  client.NoDelay = true;
  new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
}
