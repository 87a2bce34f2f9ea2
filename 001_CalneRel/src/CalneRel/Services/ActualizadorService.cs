/*
 * Provides the request-facing operations of the update service. CheckVersion queries the NuGet
 * feeds for a newer version of the requested package, returns it with release notes, and starts
 * background download and cleanup. BeginPrepare, RetryPrepare, RetryUpdate and Update load a
 * record from Ahora_Actualizaciones, check that its state allows the operation, and start the
 * preparation or update task from the Tasks part. When this process is not the APIActualizador and
 * a separate API process is responding, CancelTask and UpdateStatus forward the call to it through
 * APICall. Session data comes from the IdDocSesion and ApplicationId claims and from the route's
 * action name.
 */
using ApiObjects;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Xml;
using System.Security.Claims;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using ApiUtilities;
using ApiObjects.Responses;
using NuGet.Protocol;
using System.Threading;
using System.Threading.Tasks;
using System.Data;

namespace CalneRel.Services;

public partial class ActualizadorService
{
    private readonly Microsoft.Extensions.Options.IOptions<ApiObjects.DatabaseOptions> _dbOptions;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _iconfiguration;
    private readonly ILogger<ActualizadorService> _logger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// The task slots are static, so every instance of the service sees the same download,
    /// preparation and update task.
    /// </summary>
    private static ActualizadorTask downloadTask;
    private static ActualizadorTask prepareTask;
    private static ActualizadorUpdateTask updateTask;
    /// <summary>
    /// Created uncancelled in the constructor and replaced with a fresh source after a
    /// cancellation, so each new task gets a usable token.
    /// </summary>
    private CancellationTokenSource downloadTaskCancellationTokenSource;
    private CancellationToken downloadTaskCancellationToken;
    private CancellationTokenSource prepareTaskCancellationTokenSource;
    private CancellationToken prepareTaskCancellationToken;
    private CancellationTokenSource updateTaskCancellationTokenSource;
    private CancellationToken updateTaskCancellationToken;
    /// <summary>
    /// When this process is set, responding and paired with a non-empty apiURL, CancelTask and
    /// UpdateStatus forward their work to it instead of using the local tasks.
    /// </summary>
    private Process apiProcess;
    private string apiURL { get; set; }
    private string ApiToken { get; set; }
    /// <summary>
    /// While true, UpdateStatus reports only the time elapsed since singleUserUpdateStart and skips
    /// the database.
    /// </summary>
    private bool singleUserUpdate;
    private DateTime singleUserUpdateStart;
    /// <summary>
    /// Folder of the APIActualizador copy, which CancelTask deletes after stopping the forwarded
    /// process.
    /// </summary>
    private string APIActualizadorRuta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "APIActualizador");
    private string eFacturaRuta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eFactura");
    private string ServicioRuta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Servicio");

    public ActualizadorService(Microsoft.Extensions.Configuration.IConfiguration iconfiguration, Microsoft.Extensions.Options.IOptions<ApiObjects.DatabaseOptions> dbOptions, ILogger<ActualizadorService> logger, IHttpContextAccessor httpContextAccessor)
    {
        _dbOptions = dbOptions;
        _iconfiguration = iconfiguration;
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
        downloadTaskCancellationTokenSource = new CancellationTokenSource();
        downloadTaskCancellationToken = downloadTaskCancellationTokenSource.Token;
        prepareTaskCancellationTokenSource = new CancellationTokenSource();
        prepareTaskCancellationToken = prepareTaskCancellationTokenSource.Token;
        updateTaskCancellationTokenSource = new CancellationTokenSource();
        updateTaskCancellationToken = updateTaskCancellationTokenSource.Token;
    }

    /// <summary>
    /// For each feed, the candidate is the highest version whose prerelease flag equals the
    /// request's flag. The best candidate across all feeds wins and records its feed for the
    /// metadata and release notes. A failing feed is logged and skipped. If the chosen version is
    /// above the installed one, it is reported and downloaded; otherwise the installed version is
    /// reported and downloaded. CleanOldVersions always runs in the background.
    /// </summary>
    public ActualizadorCheckVersionResult CheckVersion(ActualizadorCheckVersionParams checkParams)
    {
        try
        {
            if (_httpContextAccessor.HttpContext == null)
            {
                throw new Exception("No ha sido posible recuperar la sesión.");
            }
            int IdDocSesion = int.TryParse(_httpContextAccessor.HttpContext.User.FindFirst(c => c.Type == "IdDocSesion")?.Value, out int _IdDocSesion) ? _IdDocSesion : 0;
            string? IdAplicacion = _httpContextAccessor.HttpContext.User.FindFirst(c => c.Type == "ApplicationId")?.Value;

            // The operation is the route's action name parsed into the enum, so Enum.Parse throws
            // for an action with no matching member.
            eOperacionesControlador Operacion = (eOperacionesControlador)Enum.Parse(typeof(eOperacionesControlador), _httpContextAccessor.HttpContext.Request.RouteValues["action"].ToString());
            var connection = new Connection(_dbOptions);
            ActualizadorCheckVersionResult response = new ActualizadorCheckVersionResult();
            IEnumerable<string> repositories = ActualizadorHelper.GetNugetRepositories(_iconfiguration, checkParams.RepositoryUrls);
            NuGet.Versioning.NuGetVersion LastVersion = null;
            NuGet.Versioning.NuGetVersion currentVer = ActualizadorHelper.GetCurrentVersion(connection);
            string repoUrl = null;
            var currentVersion = ActualizadorHelper.GetCurrentVersion(connection);
            response.VersionesDisponibles = new List<string>();
            foreach (string rep in repositories)
            {
                try
                {
                    var cacheContext = new NuGet.Protocol.Core.Types.SourceCacheContext();
                    var packageSource = new NuGet.Configuration.PackageSource(rep);
                    var sourceRepository = NuGet.Protocol.Core.Types.Repository.Factory.GetCoreV3(packageSource);
                    var findPackageResource = sourceRepository.GetResource<NuGet.Protocol.Core.Types.FindPackageByIdResource>();
                    var packages = findPackageResource.GetAllVersionsAsync(checkParams.PackageName, cacheContext, NuGet.Common.NullLogger.Instance, CancellationToken.None).Result;
                    // Worked example: a feed with 1.0.0, 1.1.0 and 1.2.0-beta and
                    // PrereleaseVersions false yields 1.1.0.
                    var packVer = packages.Where(v => v.IsPrerelease == checkParams.PrereleaseVersions).OrderByDescending(v => v.Version).FirstOrDefault();
                    if (packVer != null)
                    {
                        if (LastVersion == null || packVer > LastVersion)
                        {
                            LastVersion = packVer;
                            repoUrl = rep;
                        }
                    }
                    // Only versions above the installed one are offered. With 1.0.0 installed, the
                    // feed above contributes "1.1.0", and Distinct later removes versions listed
                    // by several feeds.
                    var disponibles = packages.Where(v => v.IsPrerelease == checkParams.PrereleaseVersions && v > currentVer).Select(v => v.ToString());
                    response.VersionesDisponibles = response.VersionesDisponibles.Concat(disponibles);
                }
                catch (Exception ex)
                {
                    string message = $"ActualizadorService.CheckVersion:Error obteniendo paquetes desde {rep}.\r\n{ex}";
                    _logger.LogError(message);
                }
            }
            response.VersionesDisponibles = response.VersionesDisponibles.Distinct();
            if (!String.IsNullOrEmpty(checkParams.VersionSeleccionada))
            {
                // An explicit VersionSeleccionada overrides the discovered version, but repoUrl
                // still names the feed where the newest version was found.
                LastVersion = new NuGet.Versioning.NuGetVersion(checkParams.VersionSeleccionada);
            }
            if (LastVersion != null && LastVersion > currentVersion)
            {
                NuGet.Packaging.Core.PackageIdentity packageIdentity = new NuGet.Packaging.Core.PackageIdentity(checkParams.PackageName, LastVersion);
                NuGet.Protocol.Core.Types.SourceCacheContext cacheContext = new NuGet.Protocol.Core.Types.SourceCacheContext();
                var packageSource = new NuGet.Configuration.PackageSource(repoUrl);
                var sourceRepository = NuGet.Protocol.Core.Types.Repository.Factory.GetCoreV3(packageSource);
                var metadataResource = sourceRepository.GetResource<NuGet.Protocol.Core.Types.PackageMetadataResource>();
                var packageSearchMetadata = metadataResource.GetMetadataAsync(
                    packageIdentity, cacheContext, NuGet.Common.NullLogger.Instance, CancellationToken.None).Result;
                // Reports the numeric System.Version form, so a release label is not included.
                response.LastVersion = LastVersion.Version.ToString();
                response.ReleaseNotes = ObtenerReleaseNotes(repoUrl, packageIdentity.Id, packageIdentity.Version.ToString());
                // The download runs in a separate task, so the response is returned without
                // waiting for it.
                Task.Run(() =>
                {
                    BeginDownloadPackage(checkParams, LastVersion, IdDocSesion, IdAplicacion, Operacion);
                });
            }
            else
            {
                response.LastVersion = currentVersion.Version.ToString();
                response.ReleaseNotes = "Sin cambios";
                Task.Run(() =>
                {
                    BeginDownloadPackage(checkParams, currentVersion, IdDocSesion, IdAplicacion, Operacion);
                });
            }
            // Cleanup keeps a separate copy of the installed version and also runs without
            // blocking the response.
            Task.Run(() => { CleanOldVersions(checkParams.PackageName, new NuGet.Versioning.NuGetVersion(currentVersion)); });
            return response;
        }
        catch (Exception exception)
        {
            _logger.LogError("ActualizadorService.CheckVersion:" + exception.ToString());
            throw exception;
        }
    }

    /// <summary>
    /// Builds the .nuspec address by removing "/index.json" from the feed URL and appending
    /// package/{id}/{version}/{id}.nuspec. It returns the text of the first releaseNotes element
    /// under metadata, or an empty string when there is none. A file-path feed gets a fixed message
    /// instead. Any HTTP or XML failure is turned into message text rather than thrown.
    /// </summary>
    private static string ObtenerReleaseNotes(string repoUrl, string packageName, string packageVersion)
    {
        repoUrl = repoUrl.Replace("/index.json", "");
        string nuspecUrl = $"{repoUrl}/package/{packageName}/{packageVersion}/{packageName}.nuspec";
        Uri uri = new Uri(nuspecUrl);
        if (uri.IsFile)
        {
            return "No se puede obtener el registro de cambios si el origen del paquete es un fichero local";
        }
        try
        {
            using var httpClient = new HttpClient();
            var response = httpClient.GetAsync(nuspecUrl).Result;
            response.EnsureSuccessStatusCode();
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(response.Content.ReadAsStringAsync().Result);
            var root = xmlDocument.DocumentElement;
            foreach (XmlElement node in root.ChildNodes)
            {
                if (node.Name == "metadata")
                {
                    foreach (XmlElement child in node.ChildNodes)
                    {
                        if (child.Name == "releaseNotes")
                        {
                            return child.InnerText;
                        }
                    }
                }
            }
            return "";
        }
        catch (Exception exception)
        {
            return "ERROR obteniendo las notas de la versión:\r\n" + exception.Message;
        }
    }

    /// <summary>
    /// Starts preparation for an existing record. Creada is accepted, and PreparandoActualizacion
    /// is also accepted when running as the APIActualizador or debug API. A target below the
    /// installed version is refused. A target equal to it passes this check, but BeginPrepareUpdate
    /// then returns without starting anything.
    /// </summary>
    public void BeginPrepare(int idActualizacion)
    {
        try
        {
            var connection = new Connection(_dbOptions);
            var versionDestino = connection.GetValue($"SELECT VersionDestino FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
            if (versionDestino == null || String.IsNullOrEmpty(versionDestino.ToString()))
            {
                throw new Exception("No se encontró el registro de actualización solicitado");
            }
            UpdateRecordState estado = (UpdateRecordState)(int)connection.GetValue($"SELECT IdEstado FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
            if (IsAPIActualizador() || IsAPIDebug())
            {
                if (estado != UpdateRecordState.Creada && estado != UpdateRecordState.PreparandoActualizacion)
                {
                    throw new Exception("Estado del registro no válido para comenzar la preparación");
                }
            }
            else
            {
                if (estado != UpdateRecordState.Creada)
                {
                    throw new Exception("Estado del registro no válido para comenzar la preparación");
                }
            }

            NuGet.Versioning.NuGetVersion targetVersion = new NuGet.Versioning.NuGetVersion(versionDestino.ToString());
            NuGet.Versioning.NuGetVersion currentVersion = ActualizadorHelper.GetCurrentVersion(connection);
            if (currentVersion > targetVersion)
            {
                throw new Exception("No puede preparar la actualización de una versión anterior a la versión actual");
            }

            if (_httpContextAccessor.HttpContext == null)
            {
                throw new Exception("No ha sido posible recuperar la sesión.");
            }
            int IdDocSesion = int.TryParse(_httpContextAccessor.HttpContext.User.FindFirst(c => c.Type == "IdDocSesion")?.Value, out int _IdDocSesion) ? _IdDocSesion : 0;
            string? IdAplicacion = _httpContextAccessor.HttpContext.User.FindFirst(c => c.Type == "ApplicationId")?.Value;

            eOperacionesControlador Operacion = (eOperacionesControlador)Enum.Parse(typeof(eOperacionesControlador), _httpContextAccessor.HttpContext.Request.RouteValues["action"].ToString());
            BeginPrepareUpdate(targetVersion, IdDocSesion, IdAplicacion, Operacion);
        }
        catch (Exception exception)
        {
            _logger.LogError("ActualizadorService.BeginPrepare:" + exception.ToString());
            throw exception;
        }
    }

    /// <summary>
    /// Same flow as BeginPrepare, but it accepts only ErrorPreparandoActualizacion, plus
    /// PreparandoActualizacion in the APIActualizador or debug process.
    /// </summary>
    public void RetryPrepare(int idActualizacion)
    {
        try
        {
            var connection = new Connection(_dbOptions);
            var versionDestino = connection.GetValue($"SELECT VersionDestino FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
            if (versionDestino == null || String.IsNullOrEmpty(versionDestino.ToString()))
            {
                throw new Exception("No se encontró el registro de actualización solicitado");
            }
            var estado = (UpdateRecordState)(int)connection.GetValue($"SELECT IdEstado FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
            if (IsAPIActualizador() || IsAPIDebug())
            {
                if (estado != UpdateRecordState.ErrorPreparandoActualizacion && estado != UpdateRecordState.PreparandoActualizacion)
                {
                    throw new Exception("Estado del registro no válido para reintentar la preparación");
                }
            }
            else
            {
                if (estado != UpdateRecordState.ErrorPreparandoActualizacion)
                {
                    throw new Exception("Estado del registro no válido para reintentar la preparación");
                }
            }

            NuGet.Versioning.NuGetVersion targetVersion = new NuGet.Versioning.NuGetVersion(versionDestino.ToString());
            NuGet.Versioning.NuGetVersion currentVersion = ActualizadorHelper.GetCurrentVersion(connection);
            if (currentVersion > targetVersion)
            {
                throw new Exception("No puede reintentar la preparación de actualización de una versión anterior a la versión actual");
            }
            if (_httpContextAccessor.HttpContext == null)
            {
                throw new Exception("No ha sido posible recuperar la sesión.");
            }
            int IdDocSesion = int.TryParse(_httpContextAccessor.HttpContext.User.FindFirst(c => c.Type == "IdDocSesion")?.Value, out int _IdDocSesion) ? _IdDocSesion : 0;
            string? IdAplicacion = _httpContextAccessor.HttpContext.User.FindFirst(c => c.Type == "ApplicationId")?.Value;

            eOperacionesControlador Operacion = (eOperacionesControlador)Enum.Parse(typeof(eOperacionesControlador), _httpContextAccessor.HttpContext.Request.RouteValues["action"].ToString());

            BeginPrepareUpdate(targetVersion, IdDocSesion, IdAplicacion, Operacion);
        }
        catch (Exception exception)
        {
            _logger.LogError("ActualizadorService.RetryPrepare:" + exception.ToString());
            throw exception;
        }
    }

    /// <summary>
    /// Accepts ErrorEjecutandoActualizacion, plus PreparandoActualizacion in the APIActualizador or
    /// debug process. It then creates a new record for the same target and restarts from
    /// preparation rather than running the update directly.
    /// </summary>
    public void RetryUpdate(int idActualizacion)
    {
        try
        {
            var connection = new Connection(_dbOptions);
            var versionDestino = connection.GetValue($"SELECT VersionDestino FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
            if (versionDestino == null || String.IsNullOrEmpty(versionDestino.ToString()))
            {
                throw new Exception("No se encontró el registro de actualización solicitado");
            }
            var estado = (UpdateRecordState)(int)connection.GetValue($"SELECT IdEstado FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
            if (IsAPIActualizador() || IsAPIDebug())
            {
                if (estado != UpdateRecordState.ErrorEjecutandoActualizacion && estado != UpdateRecordState.PreparandoActualizacion)
                {
                    throw new Exception("Estado del registro no válido para reintentar la preparación");
                }
            }
            else
            {
                if (estado != UpdateRecordState.ErrorEjecutandoActualizacion)
                {
                    throw new Exception($"Estado del registro {estado} no válido para reintentar la actualización {idActualizacion}");
                }
            }

            NuGet.Versioning.NuGetVersion targetVersion = new NuGet.Versioning.NuGetVersion(versionDestino.ToString());
            NuGet.Versioning.NuGetVersion currentVersion = ActualizadorHelper.GetCurrentVersion(connection);
            if (currentVersion > targetVersion)
            {
                throw new Exception("No puede reintentar la actualización de una versión anterior a la versión actual");
            }
            if (CreateUpdateRecord(targetVersion))
            {
                if (_httpContextAccessor.HttpContext == null)
                {
                    throw new Exception("No ha sido posible recuperar la sesión.");
                }
                int IdDocSesion = int.TryParse(_httpContextAccessor.HttpContext.User.FindFirst(c => c.Type == "IdDocSesion")?.Value, out int _IdDocSesion) ? _IdDocSesion : 0;
                string? IdAplicacion = _httpContextAccessor.HttpContext.User.FindFirst(c => c.Type == "ApplicationId")?.Value;

                eOperacionesControlador Operacion = (eOperacionesControlador)Enum.Parse(typeof(eOperacionesControlador), _httpContextAccessor.HttpContext.Request.RouteValues["action"].ToString());
                BeginPrepareUpdate(targetVersion, IdDocSesion, IdAplicacion, Operacion);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError("ActualizadorService.RetryUpdate:" + exception.ToString());
            throw exception;
        }
    }

    /// <summary>
    /// In forwarding mode it sends the cancel to the separate API, kills that process tree, waits
    /// for it to exit and deletes the APIActualizador folder. Otherwise the record must be
    /// preparing or executing. The matching token is cancelled and the record is marked cancelled
    /// only if that task is Running; if not, nothing is written. The finally block kills any live
    /// API process on every path, including errors.
    /// </summary>
    public void CancelTask(int idActualizacion)
    {
        try
        {
            if (!IsAPIActualizador() && !IsAPIDebug() && apiProcess != null && apiProcess.Responding && !string.IsNullOrEmpty(apiURL))
            {
                if (_httpContextAccessor.HttpContext == null)
                {
                    throw new Exception("No ha sido posible recuperar la sesión.");
                }
                int IdDocSesion = int.TryParse(_httpContextAccessor.HttpContext.User.FindFirst(c => c.Type == "IdDocSesion")?.Value, out int _IdDocSesion) ? _IdDocSesion : 0;
                string? IdAplicacion = _httpContextAccessor.HttpContext.User.FindFirst(c => c.Type == "ApplicationId")?.Value;
                APICall(apiURL, idActualizacion, eOperacionesControlador.CancelTask, IdDocSesion, IdAplicacion);
                if (apiProcess != null && !apiProcess.HasExited)
                {
                    _logger.LogInformation("ActualizadorService.CancelTask: parando API, proceso a cerrar encontrado.");
                    apiProcess.Kill(entireProcessTree: true);
                    apiProcess.WaitForExit();
                    apiProcess = null;
                    _logger.LogInformation("ActualizadorService.CancelTask: parando API, proceso cerrado.");
                }
                Util.DeleteFolder(APIActualizadorRuta);
            }
            else
            {
                var connection = new Connection(_dbOptions);
                var versionDestino = connection.GetValue($"SELECT VersionDestino FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
                if (versionDestino == null || String.IsNullOrEmpty(versionDestino.ToString()))
                {
                    throw new Exception("No se encontró el registro de actualización solicitado");
                }
                UpdateRecordState estado = (UpdateRecordState)(int)connection.GetValue($"SELECT IdEstado FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
                switch (estado)
                {
                    case UpdateRecordState.PreparandoActualizacion:
                    case UpdateRecordState.EjecutandoActualizacion:
                        // The two states share one case label, and the checks below pick which
                        // slot's lock and token apply.
                        if (estado == UpdateRecordState.PreparandoActualizacion)
                        {
                            lock (lockPrepareTask)
                            {
                                if (prepareTask != null
                                    && prepareTask.Status == TaskStatus.Running)
                                {
                                    prepareTaskCancellationTokenSource.Cancel();
                                    connection.ExecuteSql($"UPDATE Ahora_Actualizaciones SET IdEstado = {(int)UpdateRecordState.PreparacionCancelada} WHERE IdActualizacion={idActualizacion}");
                                    UpdateLog("Trabajo de preparación cancelado por el usuario", idActualizacion);
                                }
                            }
                        }
                        if (estado == UpdateRecordState.EjecutandoActualizacion)
                        {
                            lock (lockUpdateTask)
                            {
                                if (updateTask != null
                                    && updateTask.Status == TaskStatus.Running)
                                {
                                    updateTaskCancellationTokenSource.Cancel();
                                    connection.ExecuteSql($"UPDATE Ahora_Actualizaciones SET IdEstado = {(int)UpdateRecordState.ActualizacionCancelada} WHERE IdActualizacion={idActualizacion}");
                                    UpdateLog("Trabajo de actualización cancelado por el usuario", idActualizacion);
                                }
                            }
                        }
                        break;
                    default:
                        throw new Exception("Estado del registro no válido para cancelar la tarea");
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogError("ActualizadorService.CancelTask:" + exception.ToString());
            throw exception;
        }
        finally
        {
            if (apiProcess != null && !apiProcess.HasExited)
            {
                apiURL = "";
                apiProcess.Kill(entireProcessTree: true);
                apiProcess.WaitForExit();
                apiProcess = null;
            }
        }
    }

    /// <summary>
    /// Only a record in ListoParaActualizar can be run. Its PasosScript column is read as the step
    /// count for progress reporting. If an update task is already running, BeginUpdate returns
    /// without starting another.
    /// </summary>
    public void Update(ActualizadorUpdateParams data)
    {
        try
        {
            var connection = new Connection(_dbOptions);
            var versionDestino = connection.GetValue($"SELECT VersionDestino FROM Ahora_Actualizaciones WHERE IdActualizacion = {data.IdActualizacion}");
            if (versionDestino == null || String.IsNullOrEmpty(versionDestino.ToString()))
            {
                throw new Exception("No se encontró el registro de actualización solicitado");
            }
            var estado = (UpdateRecordState)(int)connection.GetValue($"SELECT IdEstado FROM Ahora_Actualizaciones WHERE IdActualizacion = {data.IdActualizacion}");
            if (estado != UpdateRecordState.ListoParaActualizar)
            {
                throw new Exception("Estado del registro no válido para actualizar");
            }

            var pasosScript = (int)connection.GetValue($"SELECT PasosScript FROM Ahora_Actualizaciones WHERE IdActualizacion = {data.IdActualizacion}");
            NuGet.Versioning.NuGetVersion targetVersion = new NuGet.Versioning.NuGetVersion(versionDestino.ToString());
            BeginUpdate(targetVersion, pasosScript, data);
        }
        catch (Exception exception)
        {
            _logger.LogError("ActualizadorService.Update:" + exception.ToString());
            throw exception;
        }
    }

    /// <summary>
    /// The script is refused while the record is still Creada or PreparandoActualizacion, and is
    /// returned for any other state. If the column holds DBNull, ToString yields an empty string.
    /// </summary>
    public string DownloadScript(int idActualizacion)
    {
        try
        {
            var connection = new Connection(_dbOptions);
            var versionDestino = connection.GetValue($"SELECT VersionDestino FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
            if (versionDestino == null || String.IsNullOrEmpty(versionDestino.ToString()))
            {
                throw new Exception("No se encontró el registro de actualización solicitado");
            }
            var estado = (UpdateRecordState)(int)connection.GetValue($"SELECT IdEstado FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
            if (estado == UpdateRecordState.Creada || estado == UpdateRecordState.PreparandoActualizacion)
            {
                throw new Exception("No se ha generado todavía script de actualización para este registro");
            }
            var script = connection.GetValue($"SELECT Script FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
            return script.ToString();
        }
        catch (Exception exception)
        {
            _logger.LogError("ActualizadorService.DownloadScript:" + exception.ToString());
            throw exception;
        }
    }

    /// <summary>
    /// Checks are made in this order: forward to a live separate API; report elapsed time in
    /// single-user mode; require the record to exist; report Finished for Actualizada; report a
    /// Porcentaje of -1 for ListoParaActualizar; report Finished with the task's last message for
    /// any state other than EjecutandoActualizacion. Only a running update gets a computed
    /// percentage.
    /// </summary>
    public ActualizadorUpdateStatusResult UpdateStatus(int idActualizacion)
    {
        try
        {
            ActualizadorUpdateStatusResult response = new ActualizadorUpdateStatusResult();
            if (!IsAPIActualizador() && !IsAPIDebug() && apiProcess != null && apiProcess.Responding && !string.IsNullOrEmpty(apiURL) && APIAlive(apiURL))
            {
                if (_httpContextAccessor.HttpContext == null)
                {
                    throw new Exception("No ha sido posible recuperar la sesión.");
                }
                int IdDocSesion = int.TryParse(_httpContextAccessor.HttpContext.User.FindFirst(c => c.Type == "IdDocSesion")?.Value, out int _IdDocSesion) ? _IdDocSesion : 0;
                string? IdAplicacion = _httpContextAccessor.HttpContext.User.FindFirst(c => c.Type == "ApplicationId")?.Value;
                response = APICall(apiURL, idActualizacion, eOperacionesControlador.UpdateStatus, IdDocSesion, IdAplicacion);
                return response;
            }
            if (singleUserUpdate)
            {
                TimeSpan elapsedTime = DateTime.Now - singleUserUpdateStart;
                response.LastMessage = "Ejecutando actualización en modo usuario único. Tiempo transcurrido: " + elapsedTime.ToString() + ". Por favor espere...";
                return response;
            }
            var connection = new Connection(_dbOptions);
            var idRegistro = connection.GetValue($"SELECT IdActualizacion FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
            // A query that finds no row may come back as null or DBNull, and both are treated as
            // not found.
            if (idRegistro == null || idRegistro.Equals(DBNull.Value))
            {
                throw new Exception("No se encontró registro de actualización");
            }
            var estado = (UpdateRecordState)(int)connection.GetValue($"SELECT IdEstado FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
            if (estado == UpdateRecordState.Actualizada)
            {
                response.Finished = true;
                return response;
            }
            if (estado == UpdateRecordState.ListoParaActualizar)
            {
                response.Porcentaje = -1;
                return response;
            }
            if (estado != UpdateRecordState.EjecutandoActualizacion)
            {
                response.Finished = true;
                response.LastMessage = updateTask?.LastMessage;
                if (updateTask != null && updateTask.Status == TaskStatus.Running && updateTask.WarningMessage != null)
                {
                    // Since response is a new object here, the net effect is that the task's
                    // warning is copied only when it is non-empty.
                    if (response.WarningMessage == null && !string.IsNullOrEmpty(updateTask.WarningMessage))
                    {
                        response.WarningMessage = updateTask.WarningMessage;
                    }
                    else
                    {
                        response.WarningMessage = string.IsNullOrEmpty(updateTask.WarningMessage) ? response.WarningMessage : updateTask.WarningMessage;
                    }
                }
                return response;
            }

            response.Finished = false;
            int porcentaje = 0;
            if (updateTask != null && updateTask.PasosTotal > 0)
            {
                // Worked example: 37 of 40 steps gives 92.5, which Convert.ToInt32 rounds to the
                // even value 92. With 40 of 40 the result is 100, which the cap below lowers to
                // 99, so 100 percent is never reported while the record is still executing.
                porcentaje = Convert.ToInt32(Convert.ToDecimal(updateTask.PasosEjecutados) / Convert.ToDecimal(updateTask.PasosTotal) * Convert.ToDecimal(100.0));
            }
            if (porcentaje >= 100)
            {
                porcentaje = 99;
            }
            response.Porcentaje = porcentaje;
            response.LastMessage = updateTask?.LastMessage;
            if (updateTask != null && updateTask.Status == TaskStatus.Running && updateTask.WarningMessage != null)
            {
                if (response.WarningMessage == null && !string.IsNullOrEmpty(updateTask.WarningMessage))
                {
                    response.WarningMessage = updateTask.WarningMessage;
                }
                else
                {
                    response.WarningMessage = string.IsNullOrEmpty(updateTask.WarningMessage) ? response.WarningMessage : updateTask.WarningMessage;
                }
            }

            return response;
        }
        catch (Exception exception)
        {
            _logger.LogError("ActualizadorService.UpdateStatus:" + exception.ToString());
            throw exception;
        }
    }
}
