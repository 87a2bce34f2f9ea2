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
try
{   // and the spellings of the names in stubs/SqlServer/*.sql, kept by setup-db.sh (PostgreSQL gives names back in lower case)
    using var c = new Npgsql.NpgsqlConnection(args[1]); c.Open();
    using var cmd = new Npgsql.NpgsqlCommand("SELECT name, spelling FROM sql_spelling", c);
    try { using var r = cmd.ExecuteReader(); while (r.Read()) Session.Spelling[r.GetString(0)] = r.GetString(1); }
    catch (Npgsql.PostgresException e) { Console.Error.WriteLine("Sin ortografía de nombres (sql_spelling): " + e.MessageText); }
}
catch (Exception e) { Console.Error.WriteLine("No se puede abrir la base de datos PostgreSQL: " + e.Message); return 1; }

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"listening on {port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    client.NoDelay = true;
    _ = Task.Run(() => new Session(client.GetStream()).Run());
}
