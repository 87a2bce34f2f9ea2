/*
 * Integration tests drive the updater endpoints under api/Actualizador over HTTP against the
 * fixture's running API. They arrange rows in the update-records table through psql and put
 * packages in a local folder feed and in the NuGet packages folder. Then they poll the database or
 * file system until the background work shows its effect. The constructor derives four versions
 * from the installed one and builds the feed only when its newest product package is missing.
 * Post, Record, Estado, Mensaje and WaitFor carry most requests and checks, while Cache and
 * DeleteFromCache set the packages folder to a known state.
 */
using System.Net;
using System.Text;
using CalneRel.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Dac.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Packaging.Signing;
using NuGet.Packaging.Core;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using Xunit;

namespace CalneRel.Tests;

/// <summary>
/// The updater (api/Actualizador): a local folder feed made here with the product package (PRODUCTO_NOMBRE) in two versions
/// newer than the installed one (PRODUCTO_VERSION), in the installed one and in an older one, and its database packages.
/// Prepare and update run in process (Actualizador:APIDebug); those that reach DacFx or SMO end where these refuse the stand-in.
/// </summary>
[Collection("Api")]
public class ActualizadorTests
{
    private readonly ApiFixture _fixture;
    private readonly HttpClient _client;
    private readonly string _feed;
    /// <summary>
    /// Root of the packages folder; the path checks below expect packages under a lower-cased id
    /// folder and then a version folder.
    /// </summary>
    private readonly string _cache = ActualizadorHelper.GetLocalPackageRepo().PackageSource.Source;
    /// <summary>
    /// Versions derived in the constructor: for an installed 5.2.1 they are newer 6.0.0,
    /// intermediate 5.3.0 and older 4.0.0.
    /// </summary>
    private readonly string _producto, _instalada, _nueva, _intermedia, _anterior;

    public ActualizadorTests(ApiFixture fixture)
    {
        _fixture = fixture;
        _client = fixture.Client();
        // The feed folder comes from the API's own configuration, which the fixture points to a
        // per-process temp folder through an environment variable.
        _feed = ((IConfiguration)fixture.Factory.Services.GetService(typeof(IConfiguration))!)["Actualizador:NugetRepository"]!;
        _producto = Parametro("PRODUCTO_NOMBRE");
        _instalada = Parametro("PRODUCTO_VERSION");
        var instalada = NuGetVersion.Parse(_instalada);
        _nueva = new NuGetVersion(instalada.Major + 1, 0, 0).ToString();
        _intermedia = new NuGetVersion(instalada.Major, instalada.Minor + 1, 0).ToString();
        _anterior = new NuGetVersion(instalada.Major - 1, 0, 0).ToString();
        // Each entry names a parameter, optionally followed by a subfolder: for
        // PATHACTUALIZACION/TPV the value of PATHACTUALIZACION is read and "/TPV" appended, while
        // PATHLISTADOS has no slash and nothing is appended.
        foreach (var dir in new[] { "PATHACTUALIZACION/TPV", "PATHACTUALIZACION/ERP5", "PATHLISTADOS", "PATHIMPORTACION" })
            Directory.CreateDirectory(Parametro(dir.Split('/')[0]) + dir.Substring(dir.Split('/')[0].Length));
        // xUnit builds a new instance for every test, so the lock and the file check let only the
        // first construction in the process write the feed.
        lock (typeof(ActualizadorTests))
        {
            if (!File.Exists(Path.Combine(_feed, $"{_producto}.{_nueva}.nupkg")))
            {
                Directory.CreateDirectory(_feed);
                // The intermediate product package has no dependency, so preparing it involves no
                // database package.
                Package(_producto, _intermedia, null);
                // The newest database package carries a DacFx-built dacpac and a hotfix script
                // that contains a marker line.
                Package("RenraviaERP.DB", _nueva, null, ("content/db/ERPRenraviaSoluciones.dacpac", Dacpac()),
                    ($"content/db/hotfix-{_nueva}.0.v5.sql", Encoding.UTF8.GetBytes("PRINT 'Hotfix'\r\n--[@MARCADORSCRIPTESTRUCTURA@]\r\n")));
                // Without a version after a slash, Package uses the package's own version as the
                // minimum of the range, so this depends on the database package from the newest
                // version up.
                Package(_producto, _nueva, "RenraviaERP.DB");
                Package("RenraviaERP.DB", _instalada, null);
                Package(_producto, _instalada, "RenraviaERP.DB");
                // The older product depends on the database package from the installed version up,
                // the same dependency the installed product has, which the cleanup test relies on.
                Package(_producto, _anterior, "RenraviaERP.DB/" + _instalada);
            }
        }
    }

    [Fact]
    public async Task CheckVersion_AnswersTheNewestOnTheFeed_CachesItWithItsDependencies_AndCreatesTheRecord()
    {
        DeleteFromCache();
        // Removes any record from an earlier test so the wait below sees only the one this
        // CheckVersion call creates.
        _fixture.Psql($"DELETE FROM Ahora_Actualizaciones WHERE VersionDestino = '{_nueva}.0'");

        var (status, body) = await Post("CheckVersion", new { PackageName = _producto, RepositoryUrls = new[] { _feed }, PrereleaseVersions = false });

        Assert.True(status == HttpStatusCode.OK, body);
        var result = JObject.Parse(body);
        // lastVersion carries a fourth segment, so the feed's 6.0.0 is answered as 6.0.0.0.
        Assert.Equal(_nueva + ".0", (string)result["lastVersion"]!);
        // Only versions above the installed one are listed; the installed and older packages on
        // the feed are left out.
        Assert.Equal(new[] { _intermedia, _nueva }, result["versionesDisponibles"]!.Select(v => (string)v!).OrderBy(v => v));
        // Record creation and caching finish after the response, hence the polling; the new record
        // starts from the installed version in state 0.
        await WaitFor(() => _fixture.Psql($"SELECT VersionOrigen || '>' || IdEstado FROM Ahora_Actualizaciones WHERE VersionDestino = '{_nueva}.0'") == _instalada + ">0");
        Assert.True(File.Exists(Path.Combine(_cache, _producto.ToLowerInvariant(), _nueva, $"{_producto.ToLowerInvariant()}.{_nueva}.nupkg")));
        Assert.True(File.Exists(Path.Combine(_cache, "renraviaerp.db", _nueva, "content", "db", "ERPRenraviaSoluciones.dacpac")));
    }

    [Fact]
    public async Task CheckVersionsService_FindsAndDownloadsTheNewerVersionByItself()
    {
        DeleteFromCache();
        // Restarting the hosted service makes it run its check again against the emptied cache.
        var service = _fixture.Factory.Services.GetServices<IHostedService>().OfType<CheckVersionsService>().Single();
        await service.StopAsync(CancellationToken.None);
        await service.StartAsync(CancellationToken.None);

        await WaitFor(() => File.Exists(Path.Combine(_cache, "renraviaerp.db", _nueva, "content", "db", "ERPRenraviaSoluciones.dacpac")));
        Assert.True(File.Exists(Path.Combine(_cache, _producto.ToLowerInvariant(), _nueva, $"{_producto.ToLowerInvariant()}.{_nueva}.nupkg")));
        // The service downloads only the newest version, not the intermediate one the feed also
        // holds.
        Assert.False(Directory.Exists(Path.Combine(_cache, _producto.ToLowerInvariant(), _intermedia)));
        var cached = new HashSet<SourcePackageDependencyInfo>(PackageIdentityComparer.Default);
        // Resolves the newest product's dependencies from the local packages folder alone, which
        // only finds the database package if it was cached alongside.
        ActualizadorHelper.GetPackageDependencies(new PackageIdentity(_producto, NuGetVersion.Parse(_nueva)), NuGetFramework.AnyFramework, new SourceCacheContext(),
            NullLogger.Instance, ActualizadorHelper.GetLocalPackageRepo(), cached);
        Assert.Contains(cached, p => p.Id == "RenraviaERP.DB");
    }

    [Theory]
    [InlineData("BeginPrepare", 2, "Estado del registro no válido para comenzar la preparación")]
    [InlineData("RetryPrepare", 0, "Estado del registro no válido para reintentar la preparación")]
    [InlineData("RetryUpdate", 2, "Estado del registro no válido para reintentar la preparación")]
    [InlineData("Update", 0, "Estado del registro no válido para actualizar")]
    [InlineData("CancelTask", 2, "Estado del registro no válido para cancelar la tarea")]
    [InlineData("DownloadScript", 1, "No se ha generado todavía script de actualización para este registro")]
    public async Task StateChecks_RefuseARecordInTheWrongState(string action, int estado, string message)
    {
        // Each theory case pairs an action with a record state that action refuses.
        int id = Record("9.0.0.1", estado);
        var (status, body) = await Post(action, id);
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal(message, (string)JObject.Parse(body)["error"]!);

        (status, body) = await Post(action, 999999);
        // With an id that matches no row, every action answers the same not-found error.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("No se encontró el registro de actualización solicitado", (string)JObject.Parse(body)["error"]!);
    }

    [Fact]
    public async Task BeginPrepare_ReachesDacFx_WhileRetryUpdateRetryPrepareAndCancelTaskActOnTheRecords()
    {
        // BeginPrepare works from the cached packages of the target version, so the newest ones
        // must be in the cache first.
        await CacheVersion2();
        int id = Record(_nueva + ".0", 0);

        var (status, body) = await Post("BeginPrepare", id);
        Assert.True(status == HttpStatusCode.OK, body);
        Assert.Contains("La preparación de la actualización se inició con éxito", body);
        // Preparation runs in the background; the two progress messages show that it passed the
        // structural diff and reached recompilation, with up to 120 seconds allowed.
        await WaitFor(() => Mensaje(id).Contains("Calculando script diferencial de estructura") && Mensaje(id).Contains("Recompilación de objetos ejecutada con éxito"), 120);
        // The record stays in state 1 while the preparation task is still running.
        Assert.Equal(1, Estado(id));
        // A non-zero ChecksumDB shows BeginPrepare stored a checksum over the 0 that Record writes
        // by default.
        Assert.NotEqual("0", _fixture.Psql($"SELECT ChecksumDB FROM Ahora_Actualizaciones WHERE IdActualizacion = {id}"));

        // A record in the failed state -2: RetryUpdate answers by inserting a new record from the
        // installed version to the same target in state 0, found by its higher id.
        int fallida = Record(_nueva + ".0", -2);
        (status, body) = await Post("RetryUpdate", fallida);
        Assert.True(status == HttpStatusCode.OK, body);
        Assert.Contains("Se generó una nueva preparación de actualización con éxito", body);
        Assert.Equal($"{_instalada}>0", _fixture.Psql($"SELECT VersionOrigen || '>' || IdEstado FROM Ahora_Actualizaciones WHERE VersionDestino = '{_nueva}.0' AND IdActualizacion > {fallida}"));

        (status, body) = await Post("RetryPrepare", id);
        // RetryPrepare is accepted for the record whose preparation is still in state 1.
        Assert.True(status == HttpStatusCode.OK, body);
        Assert.Contains("Se inició el reintento de preparación de actualización", body);

        (status, body) = await Post("CancelTask", id);
        Assert.True(status == HttpStatusCode.OK, body);
        // CancelTask sets -3 and writes its message at once, before the background task has
        // stopped.
        Assert.Equal(-3, Estado(id));
        Assert.Contains("Trabajo de preparación cancelado por el usuario", Mensaje(id));

        // the cancelled task stops at its next comparison, and a later preparation starts
        await WaitFor(() => Mensaje(id).Contains("Error calculando script diferencial"), 600);
        // The extra second gives a late write from the cancelled task time to land, so the next
        // check shows the state stays -3.
        await Task.Delay(1000);
        Assert.Equal(-3, Estado(id));
        // A preparation of the intermediate version, which has no database package, still reaches
        // state 2 after the cancellation.
        Cache(_producto, _intermedia);
        int otra = Record(_intermedia + ".0", 0);
        (status, body) = await Post("BeginPrepare", otra);
        Assert.True(status == HttpStatusCode.OK, body);
        await WaitFor(() => Estado(otra) == 2);
    }

    [Fact]
    public async Task BeginPrepare_OfAVersionWithNoDatabasePackage_EndsReadyToUpdate()
    {
        // Cache writes the intermediate product package straight into the packages folder instead
        // of going through CheckVersion.
        Cache(_producto, _intermedia);
        int id = Record(_intermedia + ".0", 0);

        var (status, body) = await Post("BeginPrepare", id);

        Assert.True(status == HttpStatusCode.OK, body);
        // Waits for the state to leave 0 and 1, then checks for 2, passing the record's message as
        // the failure text.
        await WaitFor(() => Estado(id) != 0 && Estado(id) != 1);
        Assert.True(Estado(id) == 2, Mensaje(id));
    }

    [Fact]
    public async Task UpdateV2_StartsTheUpdateTask_WhichEndsWhereSmoRefusesTheStandIn()
    {
        // Storing the current sys.objects checksum, read through the same SQL Server connection
        // options the fixture gives the API, lets the update find no structure change, which the
        // DoesNotContain check below confirms.
        string checksum = new ApiObjects.Connection(_fixture.DbOptions).GetValue("SELECT CHECKSUM_AGG(CHECKSUM(name,object_id,type,create_date,modify_date)) FROM SYS.OBJECTS").ToString()!;
        int id = Record("3.0.0.0", 2, "PRINT 'Paso 1'", checksum);

        var (status, body) = await Post("UpdateV2", new { IdActualizacion = id, Backup = false, SingleUser = false });

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("Actualización inicializada con éxito", body);
        // The update fails in the background and the record ends in -2, with the SMO connection
        // exception type written into its message.
        await WaitFor(() => Estado(id) == -2, 120);
        string mensaje = Mensaje(id);
        Assert.Contains("Iniciando ejecución de script de actualización", mensaje);
        Assert.Contains("Error ejecutando actualización:", mensaje);
        Assert.Contains("Microsoft.SqlServer.Management.Common.ConnectionFailureException", mensaje);
        Assert.DoesNotContain("Se encontraron modificaciones de estructura", mensaje);
        // After the failed update, PRODUCTO_VERSION still holds the installed version.
        Assert.Equal(_instalada, _fixture.Psql("SELECT Valor FROM Lornevan_Configuracion WHERE Parametro = 'PRODUCTO_VERSION'"));
    }

    [Fact]
    public async Task UpdateV2_OfAVersionWithNoInstallerReportsTemplatesOrTpvPackage_EndsUpdated()
    {
        // a record left executing, with no update task in this process yet (as after a restart), is still executing
        var estado = await Post("UpdateStatus", Record("9.0.0.3", 3));
        Assert.True(estado.Status == HttpStatusCode.OK, estado.Body);
        Assert.False((bool)JObject.Parse(estado.Body)["finished"]!);

        // The installed product and database packages are cached directly; as built in the
        // constructor they contain only a readme, with no installer, reports, templates or TPV
        // content.
        Cache("RenraviaERP.DB", _instalada);
        Cache(_producto, _instalada);
        int id = Record(_instalada, 2, "PRINT 'Paso 1'");

        var (status, body) = await Post("UpdateV2", new { IdActualizacion = id, Backup = false, SingleUser = false });

        Assert.True(status == HttpStatusCode.OK, body);
        // States 2 and 3 are left once the task ends; 4 is the success state, and the message must
        // show the final success line.
        await WaitFor(() => Estado(id) != 2 && Estado(id) != 3);
        Assert.True(Estado(id) == 4, Mensaje(id));
        Assert.Contains("Actualización finalizada con éxito", Mensaje(id));
    }

    [Fact]
    public async Task Downloads_PassOverARepositoryWithoutThePackage()
    {
        // An empty folder next to the feed acts as a repository with no packages.
        string vacio = Directory.CreateDirectory(_feed + "_vacio").FullName, dacpac = Path.Combine(_cache, "renraviaerp.db", _nueva, "content", "db", "ERPRenraviaSoluciones.dacpac");
        var config = (IConfiguration)_fixture.Factory.Services.GetService(typeof(IConfiguration))!;
        try
        {
            DeleteFromCache();
            // With only the empty repository in the request, the newest dacpac still reaches the
            // cache.
            await Post("CheckVersion", new { PackageName = _producto, RepositoryUrls = new[] { vacio } });
            await WaitFor(() => File.Exists(dacpac));

            DeleteFromCache();
            // Second pass: the main repository setting becomes the empty folder and the feed
            // becomes the first entry of the repository list, then the service restarts and runs
            // with these settings.
            config["Actualizador:NugetRepository"] = vacio;
            config["Actualizador:NugetRepositories:0"] = _feed;
            await RestartCheckVersionsService();
            await WaitFor(() => File.Exists(dacpac));
        }
        finally
        {
            // Puts the main repository setting back for the other tests.
            config["Actualizador:NugetRepository"] = _feed;
            Directory.Delete(vacio);
        }
    }

    [Fact]
    public async Task CleanOldVersions_KeepsADependencyTheInstalledVersionShares()
    {
        string anterior = Path.Combine(_cache, _producto.ToLowerInvariant(), _anterior), db = Path.Combine(_cache, "renraviaerp.db", NuGetVersion.Parse(_instalada).ToNormalizedString());
        Cache("RenraviaERP.DB", _instalada);
        Cache(_producto, _instalada);
        Cache(_producto, _anterior);

        // CheckVersion removes the older product version from the cache but keeps the database
        // package that the installed version also depends on.
        await Post("CheckVersion", new { PackageName = _producto, RepositoryUrls = new[] { _feed } });
        await WaitFor(() => !Directory.Exists(anterior));
        Assert.True(Directory.Exists(db));

        // The same cleanup is checked again, this time through the hosted service's own run.
        Cache(_producto, _anterior);
        await RestartCheckVersionsService();
        await WaitFor(() => !Directory.Exists(anterior));
        Assert.True(Directory.Exists(db));
    }

    [Fact]
    public async Task DownloadScript_And_UpdateStatus_AnswerFromTheRecord()
    {
        int listo = Record("9.0.0.2", 2, "PRINT 'Paso 1'\r\nALTER TABLE Articulos ADD Peso numeric");
        // Posted directly rather than through Post so the content type header can be checked as
        // well as the raw script text.
        var response = await _client.PostAsync("api/Actualizador/DownloadScript", Json(listo));
        Assert.Equal("text/plain", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("PRINT 'Paso 1'\r\nALTER TABLE Articulos ADD Peso numeric", await response.Content.ReadAsStringAsync());

        var estado = JObject.Parse((await Post("UpdateStatus", listo)).Body);
        // A record that is ready to update but has not started reports porcentaje -1 and is not
        // finished.
        Assert.Equal(-1, (int)estado["porcentaje"]!);
        Assert.False((bool)estado["finished"]!);

        // State 4 counts as finished, and lastMessage is null for a record with no message.
        estado = JObject.Parse((await Post("UpdateStatus", Record("9.0.0.2", 4))).Body);
        Assert.True((bool)estado["finished"]!);
        Assert.Null((string?)estado["lastMessage"]);

        // State -1 also counts as finished.
        estado = JObject.Parse((await Post("UpdateStatus", Record("9.0.0.2", -1))).Body);
        Assert.True((bool)estado["finished"]!);

        var (status, body) = await Post("UpdateStatus", 999999);
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // UpdateStatus uses its own not-found wording, which differs from the other actions.
        Assert.Equal("No se encontró registro de actualización", (string)JObject.Parse(body)["error"]!);
    }

    /// <summary>
    /// Returns status and raw body for both success and error answers; a bare int body serializes
    /// to a JSON number.
    /// </summary>
    private async Task<(HttpStatusCode Status, string Body)> Post(string action, object body)
    {
        var response = await _client.PostAsync("api/Actualizador/" + action, Json(body));
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    private static StringContent Json(object body) => new(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

    /// <summary>
    /// Inserts a record from the installed version and returns its id from the first line of psql
    /// output. Single quotes in the script are doubled for the SQL literal, a null script becomes
    /// NULL, and checksum is written unquoted, so it must be numeric text.
    /// </summary>
    private int Record(string version, int estado, string? script = null, string checksum = "0") => int.Parse(_fixture.Psql(
        $"INSERT INTO Ahora_Actualizaciones (VersionOrigen, VersionDestino, IdEstado, Script, PasosScript, ChecksumDB) VALUES ('{_instalada}', '{version}', {estado}, " +
        $"{(script == null ? "NULL" : "'" + script.Replace("'", "''") + "'")}, 1, {checksum}) RETURNING IdActualizacion").Split('\n')[0]);

    /// <summary>
    /// Reads a parameter's value for IdDelegacion -1; since psql prints nothing for no row and the
    /// output is trimmed, a missing parameter gives an empty string.
    /// </summary>
    private string Parametro(string parametro) => _fixture.Psql($"SELECT Valor FROM Lornevan_Configuracion WHERE Parametro = '{parametro}' AND IdDelegacion = -1");

    private string Mensaje(int id) => _fixture.Psql($"SELECT Mensaje FROM Ahora_Actualizaciones WHERE IdActualizacion = {id}");

    /// <summary>
    /// int.Parse throws if the record is missing, because psql then prints nothing.
    /// </summary>
    private int Estado(int id) => int.Parse(_fixture.Psql($"SELECT IdEstado FROM Ahora_Actualizaciones WHERE IdActualizacion = {id}"));

    /// <summary>
    /// The condition is checked before each half-second delay, so an already true condition returns
    /// at once; past the deadline the test fails with "timed out".
    /// </summary>
    private static async Task WaitFor(Func<bool> condition, int seconds = 60)
    {
        for (var until = DateTime.Now.AddSeconds(seconds); !condition(); await Task.Delay(500))
            Assert.True(DateTime.Now < until, "timed out");
    }

    /// <summary>The newest product and database packages in the cache, as CheckVersion leaves them.</summary>
    private async Task CacheVersion2()
    {
        // Skips CheckVersion when an earlier test already cached the newest dacpac; otherwise it
        // waits for the dacpac and then pauses two more seconds.
        if (!File.Exists(Path.Combine(_cache, "renraviaerp.db", _nueva, "content", "db", "ERPRenraviaSoluciones.dacpac")))
        {
            await Post("CheckVersion", new { PackageName = _producto, RepositoryUrls = new[] { _feed } });
            await WaitFor(() => File.Exists(Path.Combine(_cache, "renraviaerp.db", _nueva, "content", "db", "ERPRenraviaSoluciones.dacpac")));
            await Task.Delay(2000);
        }
    }

    /// <summary>A package of the feed put into the local cache, as a download leaves it.</summary>
    private void Cache(string id, string version)
    {
        var identity = new PackageIdentity(id, NuGetVersion.Parse(version));
        // Reads the nupkg straight from the feed folder and extracts it in the v3 layout that
        // VersionFolderPathResolver gives, skipping XML docs. Wait blocks until extraction ends so
        // callers can check paths right after.
        var downloader = new LocalPackageArchiveDownloader(_feed, Path.Combine(_feed, $"{id}.{version}.nupkg"), identity, NullLogger.Instance);
        PackageExtractor.InstallFromSourceAsync(identity, downloader, new VersionFolderPathResolver(_cache), new PackageExtractionContext(PackageSaveMode.Defaultv3,
            XmlDocFileSaveMode.Skip, ClientPolicyContext.GetClientPolicy(NullSettings.Instance, NullLogger.Instance), NullLogger.Instance), CancellationToken.None).Wait();
    }

    private async Task RestartCheckVersionsService()
    {
        var service = _fixture.Factory.Services.GetServices<IHostedService>().OfType<CheckVersionsService>().Single();
        await service.StopAsync(CancellationToken.None);
        await service.StartAsync(CancellationToken.None);
    }

    private void DeleteFromCache()
    {
        // Deletes the product and database package folders, lower-cased as the packages folder
        // names them, so the next download starts from none.
        foreach (var id in new[] { _producto.ToLowerInvariant(), "renraviaerp.db" })
            if (Directory.Exists(Path.Combine(_cache, id))) Directory.Delete(Path.Combine(_cache, id), true);
    }

    /// <summary>
    /// Writes id.version.nupkg into the feed. dependency is "id" or "id/version", and without a
    /// version the package's own version is the range minimum. With no files given, a readme
    /// holding the id is packed.
    /// </summary>
    private void Package(string id, string version, string? dependency, params (string Path, byte[] Content)[] files)
    {
        var builder = new PackageBuilder { Id = id, Version = NuGetVersion.Parse(version), Description = id };
        builder.Authors.Add("CalneRel");
        if (dependency != null)
            builder.DependencyGroups.Add(new PackageDependencyGroup(NuGetFramework.AnyFramework, new[] { new PackageDependency(dependency.Split('/')[0], VersionRange.Parse(dependency.Split('/').Length > 1 ? dependency.Split('/')[1] : version)) }));
        foreach (var (path, content) in files.Length == 0 ? new[] { ("content/readme.txt", Encoding.UTF8.GetBytes(id)) } : files)
            builder.Files.Add(new PhysicalPackageFile(new MemoryStream(content)) { TargetPath = path });
        using var stream = File.Create(Path.Combine(_feed, $"{id}.{version}.nupkg"));
        builder.Save(stream);
    }

    /// <summary>A real dacpac of a one-table model, built with DacFx.</summary>
    private static byte[] Dacpac()
    {
        // The process id in the temp file name keeps parallel test processes from writing the same
        // file.
        string path = Path.Combine(Path.GetTempPath(), $"calnerel_{Environment.ProcessId}.dacpac");
        using (var model = new TSqlModel(SqlServerVersion.Sql160, new TSqlModelOptions()))
        {
            // One table with a primary key is the whole model that DacFx builds into the package.
            model.AddObjects("CREATE TABLE dbo.Articulos (IdArticulo int NOT NULL PRIMARY KEY, Descrip nvarchar(50) NULL)");
            DacPackageExtensions.BuildPackage(path, model, new PackageMetadata { Name = "ERPRenraviaSoluciones", Version = "1.0.0.0" });
        }
        return File.ReadAllBytes(path);
    }
}
