// SQL Server stand-in for tests and tries (a replacement for the ERP's SQL Server): a TDS endpoint on 127.0.0.1
// that System.Data.SqlClient connects to, running what it receives on PostgreSQL.
// Usage: dotnet run --project stubs/SqlServer -- <port> "<Npgsql connection string>"   (prints "listening on <port>")
using System.Net;
using System.Net.Sockets;

if (args.Length < 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("uso: SqlServer <puerto> \"<cadena de conexión Npgsql>\"");
    return 2;
}
// one PostgreSQL connection per client session (SqlClient pools the sessions themselves)
Session.PgConn = new Npgsql.NpgsqlConnectionStringBuilder(args[1]) { Pooling = false }.ConnectionString;
try { using var c = new Npgsql.NpgsqlConnection(args[1]); c.Open(); }
catch (Exception e) { Console.Error.WriteLine("No se puede abrir PostgreSQL: " + e.Message); return 1; }

// spellings of names in the stand-in database's .sql files (PostgreSQL gives them back in lower case)
var counts = new Dictionary<string, int>();
foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*.sql").Order()) Session.AddWords(Session.Spelling, File.ReadAllText(f), counts);

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"listening on {port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    client.NoDelay = true;
    _ = Task.Run(() => new Session(client.GetStream()).Run());
}
