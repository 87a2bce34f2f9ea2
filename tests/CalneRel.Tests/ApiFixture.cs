/*
 * Builds one shared environment for the Api test collection. It creates a new PostgreSQL database
 * with a setup script, starts the SQL Server protocol stub from stubs/SqlServer on a free port
 * over that database, and hosts the API in process through WebApplicationFactory. The API's
 * configuration is set through environment variables before the factory is created. Client logs in
 * through User and signs a JWT with the key the API reads, and Psql runs SQL against the database
 * directly. Dispose stops the API, kills the stub, drops the database and deletes the feed folder.
 */
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using ApiObjects;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace CalneRel.Tests;

/// <summary>
/// Starts PostgreSQL with a fresh stand-in database, the SQL Server stand-in on a free port, and the API through its real start.
/// </summary>
public class ApiFixture : IDisposable
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// The process id in the name gives each parallel test run on one machine its own database.
    /// </summary>
    public string Database { get; } = "calnerel_test_" + Environment.ProcessId;
    public string PgConnection { get; }
    public int SqlPort { get; }
    public WebApplicationFactory<Program> Factory { get; }
    public DatabaseOptions DbOptions { get; }
    private readonly Process _sqlServer;

    public ApiFixture()
    {
        // The setup script's last line of output is the connection string; earlier lines are
        // ignored.
        PgConnection = Run("bash", $"stubs/SqlServer/setup-db.sh {Database}").Trim().Split('\n').Last();
        SqlPort = FreePort();
        // Blocks until the stub prints "listening on", so the API's first connection finds it up.
        _sqlServer = StartProcess("dotnet", $"run --project stubs/SqlServer -- {SqlPort} \"{PgConnection}\"", "listening on");
        DbOptions = new DatabaseOptions { Server = $"127.0.0.1,{SqlPort}", Database = "AHORA", User = "sa", Password = "calnerel", NumeroReintentos = 1 };
        // Double underscores map to configuration sections such as Data:Server, and these must be
        // set before the factory starts the host.
        Environment.SetEnvironmentVariable("Data__Server", DbOptions.Server);
        Environment.SetEnvironmentVariable("Data__User", DbOptions.User);
        Environment.SetEnvironmentVariable("Data__Password", DbOptions.Password);
        Environment.SetEnvironmentVariable("Actualizador__APIDebug", "true");
        Environment.SetEnvironmentVariable("ApiAuth__SigningKey", "clave-de-firma-de-las-pruebas-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("ApiAuth__SigningKeyCertificados", "clave-de-certificados-de-las-pruebas-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("Actualizador__NugetRepository", Path.Combine(Path.GetTempPath(), "calnerel_feed_" + Environment.ProcessId));
        Factory = new WebApplicationFactory<Program>();
        // Creating and disposing one client forces the host to start here, within the fixture,
        // rather than in the first test.
        Factory.CreateClient().Dispose();
    }

    /// <summary>A client whose requests carry a token minted as the controllers mint theirs, for a session opened by User.Login.</summary>
    public HttpClient Client(string user = "ana", string password = "Ana.1234", string app = "AhoraInicio", string equipo = "TEST")
    {
        var client = Factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(user, password, app, equipo));
        return client;
    }

    public string Token(string user, string password, string app, string equipo, params Claim[] extra)
    {
        var u = new User(user, password, app, equipo, Options.Create(DbOptions));
        u.Login();
        // Claims passed in extra replace defaults of the same type, so a test can override, for
        // example, IdEmpleado.
        var claims = new[]
        {
            new Claim("User", u.UserName), new Claim("ApplicationId", u.ApplicationID), new Claim("Equipo", u.Equipo),
            new Claim("IdEmpleado", u.IdEmpleado.ToString()), new Claim("IdDocSesion", u.IdDocSesion.ToString()),
        }.Where(c => extra.All(e => e.Type != c.Type)).Concat(extra);
        var config = (IConfiguration)Factory.Services.GetService(typeof(IConfiguration))!;
        // Issuer, audience and signing key are read from the running API's configuration, and the
        // token is valid for one hour from now.
        var jwt = new JwtSecurityToken(config["hosturl"], config["ApiAuth:Audience"], claims, DateTime.UtcNow, DateTime.UtcNow.AddHours(1),
            new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(config["ApiAuth:SigningKey"]!)), SecurityAlgorithms.HmacSha256));
        return new JwtSecurityTokenHandler().WriteToken(jwt);
    }

    /// <summary>Runs SQL on the stand-in database directly (psql), for arranging and checking rows.</summary>
    public string Psql(string sql) => Run("psql", $"\"{PgConnection.Replace("Host=", "host=").Replace(";Port=", " port=").Replace(";Database=", " dbname=").Replace(";Username=", " user=").Replace(";Password=", " password=")}\" -tAc \"{sql.Replace("\"", "\\\"")}\"").Trim();

    public static int FreePort()
    {
        // Binding to port 0 lets the system choose a free port, which is released again before the
        // stub binds it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static string Run(string file, string args)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true })!;
        string output = p.StandardOutput.ReadToEnd(), error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // A non-zero exit code raises an exception carrying the command line and both outputs.
        if (p.ExitCode != 0) throw new Exception($"{file} {args}: {output}{error}");
        return output;
    }

    /// <summary>Starts a stand-in and waits until it prints its ready line.</summary>
    public static Process StartProcess(string file, string args, string ready)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var started = new TaskCompletionSource();
        p.OutputDataReceived += (_, e) => { if (e.Data?.Contains(ready) == true) started.TrySetResult(); };
        // If the process exits before its ready line, the wait fails with its standard error
        // instead of waiting out the three minutes.
        p.Exited += (_, e) => started.TrySetException(new Exception($"{file} {args} exited: {p.StandardError.ReadToEnd()}"));
        // Exited is raised only when EnableRaisingEvents is set.
        p.EnableRaisingEvents = true;
        p.BeginOutputReadLine();
        if (!started.Task.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException($"{file} {args} did not start");
        return p;
    }

    public void Dispose()
    {
        Factory.Dispose();
        _sqlServer.Kill(true);
        _sqlServer.WaitForExit();
        // dropdb runs as the postgres user, and --force closes connections that are still open.
        Run("runuser", $"-u postgres -- dropdb --if-exists --force {Database}");
        if (Directory.Exists(Environment.GetEnvironmentVariable("Actualizador__NugetRepository"))) Directory.Delete(Environment.GetEnvironmentVariable("Actualizador__NugetRepository")!, true);
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "CalneRel.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>
/// Tests in the Api collection share one ApiFixture, and xUnit runs tests within a collection one
/// at a time.
/// </summary>
[CollectionDefinition("Api")]
public class ApiCollection : ICollectionFixture<ApiFixture> { }
