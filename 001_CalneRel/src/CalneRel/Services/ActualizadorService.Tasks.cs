/*
 * Handles the background side of the update workflow. It reads package versions from a local NuGet
 * repository and pulls a chosen version, with its dependencies, from the configured feeds into
 * that repository. It also tracks each target version through a database update record whose state
 * decides the next step. BeginDownloadPackage, BeginPrepareUpdate and BeginUpdate each guard a
 * static task slot under a lock and do not start a new task while the previous one reports
 * Running. A running task is cancelled only when a later call finds it has run longer than its
 * configured number of minutes. When a download task ends, its continuation looks up the local
 * version and passes it to ProcessUpdate, which creates the record if needed and acts on the
 * record's latest state.
 */
using CalneRel.Exceptions;
using ApiObjects;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Packaging.Signing;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace CalneRel.Services
{
    public partial class ActualizadorService
    {
        /// <summary>
        /// Blocks on the local repository's version list and returns the entry equal to the
        /// requested version, or null when that version has not been downloaded yet. Any failure is
        /// rethrown as a new Exception that carries only the original message.
        /// </summary>
        private NuGetVersion GetLocalNuGetVersion(string packageName, NuGetVersion version)
        {
            try
            {
                var cache = new SourceCacheContext();
                var repo = ActualizadorHelper.GetLocalPackageRepo();

                var resource = repo.GetResource<FindPackageByIdResource>();
                var availableVersions = resource.GetAllVersionsAsync(packageName, cache, NullLogger.Instance, CancellationToken.None).Result;
                return availableVersions.Where(v => v.Equals(version)).FirstOrDefault();
            }
            catch (Exception e)
            {
                throw new Exception("ActualizadorService.GetLocalNuGetVersion.Error obteniendo el paquete local." + e.Message);
            }
        }
        /// <summary>
        /// Prunes the local repository around the installed version. Every version below it is
        /// deleted, together with each of its dependencies that the installed version's dependency
        /// set does not also contain. A version above it, other than the newest local one, is
        /// deleted once its package file is older than the configured number of days. Errors are
        /// only logged, because CheckVersion runs this in a fire-and-forget task.
        /// </summary>
        private void CleanOldVersions(string packageName, NuGetVersion version)
        {
            try
            {
                var cache = new SourceCacheContext();
                var repo = ActualizadorHelper.GetLocalPackageRepo();

                var resource = repo.GetResource<FindPackageByIdResource>();
                var availableVersions = resource.GetAllVersionsAsync(packageName, cache, NullLogger.Instance, CancellationToken.None).Result;
                // Ordering uses only the numeric System.Version part. The newest local version is
                // excluded from age pruning below, so it is kept however old its file is.
                NuGetVersion localVersion = availableVersions.OrderByDescending(v => v.Version).FirstOrDefault();
                // If the setting is missing, Convert.ToInt32 of a null string gives 0, and 0
                // switches off the age-based deletion branch entirely.
                int DaysToMaintainPackageCache = Convert.ToInt32(_iconfiguration["Actualizador:DaysToMaintainPackageCache"]);
                // The comparer matches entries by package id and version, so the Contains check
                // below works on PackageIdentity values built from other data.
                HashSet<SourcePackageDependencyInfo> currentDependencies = new HashSet<SourcePackageDependencyInfo>(PackageIdentityComparer.Default);
                ActualizadorHelper.GetPackageDependencies(new PackageIdentity(packageName, version), NuGetFramework.AnyFramework, cache, NullLogger.Instance, repo, currentDependencies);

                foreach (var v in availableVersions)
                {
                    var identity = new PackageIdentity(packageName, v);
                    if (v < version)
                    {
                        HashSet<SourcePackageDependencyInfo> dependencies = new HashSet<SourcePackageDependencyInfo>(PackageIdentityComparer.Default);
                        ActualizadorHelper.GetPackageDependencies(identity, NuGetFramework.AnyFramework, cache, NullLogger.Instance, repo, dependencies);

                        // The first entry of the set is read as the package's own dependency info.
                        // Each dependency is taken at its range's MinVersion. For example, if the
                        // old version needs Lib >= 3.0 and the installed one also resolves Lib
                        // 3.0, Lib 3.0 is kept; if the installed one resolves Lib 3.1, Lib 3.0 is
                        // deleted.
                        foreach (var dependency in dependencies.First().Dependencies)
                        {
                            PackageIdentity id = new PackageIdentity(dependency.Id, dependency.VersionRange.MinVersion);
                            if (currentDependencies.Contains(id))
                            {
                                continue;
                            }
                            var packageUpdateResource = repo.GetResource<PackageUpdateResource>();
                            // The null API-key provider and the confirm callback that always
                            // returns true let the deletion run without prompting on the local
                            // source.
                            packageUpdateResource.Delete(id.Id, id.Version.ToString(), s => null, s => true, false, NullLogger.Instance);
                        }

                        var packageUpdateResourceVersion = repo.GetResource<PackageUpdateResource>();
                        packageUpdateResourceVersion.Delete(identity.Id, identity.Version.ToString(), s => null, s => true, false, NullLogger.Instance);
                    }
                    else if (v > version && !v.Equals(localVersion) && DaysToMaintainPackageCache != 0)
                    {
                        var metadataResource = repo.GetResource<PackageMetadataResource>();
                        var metadata = metadataResource.GetMetadataAsync(identity, cache, NullLogger.Instance, CancellationToken.None).Result;
                        // Only metadata from a local folder source exposes a PackagePath, so
                        // metadata of any other kind is skipped.
                        if (metadata != null && metadata is LocalPackageSearchMetadata)
                        {
                            FileInfo fileInfo = new FileInfo((metadata as LocalPackageSearchMetadata).PackagePath);
                            // Worked example: with 7 days configured, a package file created 10
                            // days ago is deleted, while one created 3 days ago is kept until a
                            // later run.
                            if (fileInfo.CreationTime.AddDays(DaysToMaintainPackageCache) < DateTime.Now)
                            {
                                var packageUpdateResourceVersion = repo.GetResource<PackageUpdateResource>();
                                packageUpdateResourceVersion.Delete(identity.Id, identity.Version.ToString(), s => null, s => true, false, NullLogger.Instance);
                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError("ActualizadorService.CleanOldVersions:" + e.ToString());
            }
        }
        /// <summary>
        /// Tries every configured feed in turn rather than stopping at the first success. On each
        /// feed that reports the package as Available, it stores the package in the local
        /// repository and then recurses into each dependency at its minimum version. Only the
        /// top-level package named in the request reaches ProcessUpdate. Failures are logged and
        /// not rethrown.
        /// </summary>
        private void DownloadPackage(ActualizadorCheckVersionParams checkParams, string packageName, NuGetVersion version, int IdDocSesion, string IdAplicacion, eOperacionesControlador Operacion)
        {
            try
            {
                _logger.LogInformation($"DownloadPackage.Enter: PackageName {packageName},  VersionSeleccionada {checkParams.VersionSeleccionada}, IdAplicacion {IdAplicacion}, Operación {Operacion}");
                var cache = new SourceCacheContext();
                var repo = ActualizadorHelper.GetLocalPackageRepo();

                var resource = repo.GetResource<FindPackageByIdResource>();
                var availableVersions = resource.GetAllVersionsAsync(packageName, cache, NullLogger.Instance, CancellationToken.None).Result;
                NuGetVersion localVersion = availableVersions.Where(v => v.Equals(version)).FirstOrDefault();

                // The feed list combines configuration with the RepositoryUrls supplied in the
                // request.
                IEnumerable<string> repositories = ActualizadorHelper.GetNugetRepositories(_iconfiguration, checkParams.RepositoryUrls);
                foreach (var r in repositories)
                {
                    var cacheContext = new SourceCacheContext();
                    var source = new PackageSource(r);
                    var provider = Repository.Factory.GetCoreV3(source);

                    var findResource = provider.GetResource<FindPackageByIdResource>();
                    PackageIdentity identity = new PackageIdentity(packageName, version);

                    DownloadResource downloadResource = provider.GetResourceAsync<DownloadResource>(CancellationToken.None).Result;
                    _logger.LogInformation($"DownloadPackage.Start Download.{identity}");
                    // The local repository path is passed as the download's packages folder, which
                    // is how a download lands in the repository the other methods read. The using
                    // declaration disposes the result at the end of each loop pass.
                    using var downloadResult = downloadResource.GetDownloadResourceResultAsync(identity, new PackageDownloadContext(cacheContext), repo.PackageSource.Source, NullLogger.Instance, CancellationToken.None).Result;
                    _logger.LogInformation($"DownloadPackage.Finish Download.{identity}.Status:{downloadResult.Status}");
                    if (downloadResult.Status == DownloadResourceResultStatus.Available)
                    {

                        // Re-reads the local versions because the download above may have just
                        // added the requested one.
                        resource = repo.GetResource<FindPackageByIdResource>();
                        availableVersions = resource.GetAllVersionsAsync(packageName, cache, NullLogger.Instance, CancellationToken.None).Result;
                        localVersion = availableVersions.Where(v => v.Equals(version)).FirstOrDefault();

                        Uri uri = new Uri(r);
                        // For a feed that is a file path, the package is also extracted into the
                        // versioned folder layout of the local repository, skipping XML doc files.
                        if (uri.IsFile)
                        {
                            var setting = Settings.LoadDefaultSettings(repo.PackageSource.Source);
                            var extractionContext = new PackageExtractionContext(
                                PackageSaveMode.Defaultv3,
                                XmlDocFileSaveMode.Skip,
                                ClientPolicyContext.GetClientPolicy(setting, NullLogger.Instance),
                                NullLogger.Instance);

                            // The archive downloader reads the package from the file behind the
                            // download stream, so that stream is used here as a FileStream.
                            IPackageDownloader downloader = new NuGet.Packaging.LocalPackageArchiveDownloader(source.Source, (downloadResult.PackageStream as FileStream).Name, identity, NullLogger.Instance);
                            VersionFolderPathResolver versionFolderPathResolver = new VersionFolderPathResolver(repo.PackageSource.Source);
                            var packageSaved = PackageExtractor.InstallFromSourceAsync(identity, downloader, versionFolderPathResolver, extractionContext, CancellationToken.None, default(Guid)).Result;

                            // If the version was still missing before extraction, it is looked up
                            // again so that localVersion reflects the extracted package.
                            if (localVersion == null)
                            {
                                resource = repo.GetResource<FindPackageByIdResource>();
                                availableVersions = resource.GetAllVersionsAsync(packageName, cache, NullLogger.Instance, CancellationToken.None).Result;
                                localVersion = availableVersions.Where(v => v.Equals(version)).FirstOrDefault();
                            }
                        }
                        HashSet<SourcePackageDependencyInfo> dependencies = new HashSet<SourcePackageDependencyInfo>(PackageIdentityComparer.Default);
                        // Dependencies are resolved against the remote feed being processed, not
                        // against the local repository.
                        ActualizadorHelper.GetPackageDependencies(identity, NuGetFramework.AnyFramework, cacheContext, NullLogger.Instance, provider, dependencies);

                        if (dependencies.Count != 0)
                        {
                            // Each dependency is fetched at its range's lower bound, for example
                            // Lib [2.1, ) becomes Lib 2.1.0, through a recursive call with the
                            // same request parameters.
                            foreach (var d in dependencies.First().Dependencies)
                            {
                                identity = new PackageIdentity(d.Id, d.VersionRange.MinVersion);


                                resource = repo.GetResource<FindPackageByIdResource>();
                                availableVersions = resource.GetAllVersionsAsync(identity.Id, cache, NullLogger.Instance, CancellationToken.None).Result;
                                localVersion = availableVersions.Where(v => v.Equals(identity.Version)).FirstOrDefault();

                                DownloadPackage(checkParams, identity.Id, identity.Version, IdDocSesion, IdAplicacion, Operacion);
                            }

                        }


                    }
                }

                resource = repo.GetResource<FindPackageByIdResource>();
                availableVersions = resource.GetAllVersionsAsync(packageName, cache, NullLogger.Instance, CancellationToken.None).Result;
                localVersion = availableVersions.Where(v => v.Equals(version)).FirstOrDefault();

                // The case-insensitive name check stops the recursive dependency downloads from
                // starting an update of their own.
                if (localVersion != null && checkParams.PackageName.Equals(packageName, StringComparison.OrdinalIgnoreCase))
                {
                    ProcessUpdate(localVersion, IdDocSesion, IdAplicacion, Operacion);


                }

            }
            catch (Exception e)
            {
                _logger.LogError("ActualizadorService.DownloadPackage:" + e.ToString());
            }
        }
        /// <summary>
        /// Makes sure an update record exists from the installed version to the given version, then
        /// acts on the newest record for that target. Creada may start preparation,
        /// PreparandoActualizacion and EjecutandoActualizacion are checked for progress, and the
        /// error and finished states need no action. Any other state matches no case and does
        /// nothing. Errors are logged, not thrown.
        /// </summary>
        private void ProcessUpdate(NuGetVersion version, int IdDocSesion, string IdAplicacion, eOperacionesControlador Operacion)
        {
            try
            {

                if (!ExistsUpdateRecord(version))
                {
                    if (!CreateUpdateRecord(version))
                    {
                        return;
                    }

                }
                switch (GetStateUpdateRecord(version))
                {
                    case UpdateRecordState.Creada:

                        // A missing AutoPrepare setting converts to false. The APIActualizador
                        // process itself never auto-prepares from here.
                        if (Convert.ToBoolean(_iconfiguration["Actualizador:AutoPrepare"]) && !IsAPIActualizador())
                        {
                            BeginPrepareUpdate(version, IdDocSesion, IdAplicacion, Operacion);

                        }

                        break;
                    case UpdateRecordState.PreparandoActualizacion:

                        CheckPrepareState(version, IdDocSesion, IdAplicacion, Operacion);
                        break;
                    case UpdateRecordState.EjecutandoActualizacion:


                        CheckUpdateState(version);
                        break;
                    case UpdateRecordState.ErrorEjecutandoActualizacion:
                        break;
                    case UpdateRecordState.ErrorPreparandoActualizacion:
                        break;
                    case UpdateRecordState.Actualizada:
                        break;

                }
            }
            catch (Exception e)
            {
                _logger.LogError("ActualizadorService.ProcessUpdate:" + e.ToString());
            }
        }
        private bool ExistsUpdateRecord(NuGetVersion v)
        {
            try
            {
                var cnx = new Connection(_dbOptions);
                NuGetVersion currentVersion = ActualizadorHelper.GetCurrentVersion(cnx);

                var ds = cnx.GetDataSet($"SELECT TOP 1 1 FROM Ahora_Actualizaciones WHERE VersionOrigen='{currentVersion.Major}.{currentVersion.Minor}.{currentVersion.Patch}.{currentVersion.Revision}' AND VersionDestino='{v.Major}.{v.Minor}.{v.Patch}.{v.Revision}'", CommandType.Text, null, null);

                return ds != null && ds.Tables.Count == 1 && ds.Tables[0].Rows.Count == 1;
            }
            catch (Exception e)
            {
                _logger.LogError("ActualizadorService.ExistsUpdateRecord:" + e.ToString());
                throw e;
            }

        }
        /// <summary>
        /// The stored procedure receives only the four-part target version. The method returns true
        /// when the call completes and otherwise logs and rethrows, so callers never see false from
        /// this code.
        /// </summary>
        private bool CreateUpdateRecord(NuGetVersion v)
        {
            try
            {
                _logger.LogInformation($"ActualizadorService.CreateUpdateRecord {v.Major}.{v.Minor}.{v.Patch}.{v.Revision}");
                var cnx = new Connection(_dbOptions);
                cnx.ExecuteSql($"EXEC pRenravia_Actualizaciones_GenerarRegistro '{v.Major}.{v.Minor}.{v.Patch}.{v.Revision}'");

                return true;
            }
            catch (Exception e)
            {
                _logger.LogError("ActualizadorService.CreateUpdateRecord:" + e.ToString());
                throw e;
            }
        }
        /// <summary>
        /// Unlike ExistsUpdateRecord, this lookup matches the destination only and takes the record
        /// with the highest IdActualizacion, then casts its IdEstado to the state enum.
        /// </summary>
        private UpdateRecordState GetStateUpdateRecord(NuGetVersion v)
        {
            try
            {
                var cnx = new Connection(_dbOptions);
                var idEstado = (UpdateRecordState)(int)cnx.GetValue($"SELECT TOP 1 IdEstado FROM Ahora_Actualizaciones WHERE VersionDestino = '{v.Major}.{v.Minor}.{v.Patch}.{v.Revision}' ORDER BY IdActualizacion DESC");
                _logger.LogInformation($"ActualizadorService.GetStateUpdateRecord {idEstado}");
                return idEstado;
            }
            catch (Exception e)
            {
                _logger.LogError("ActualizadorService.GetStateUpdateRecord:" + e.ToString());
                throw e;
            }
        }
        /// <summary>
        /// Manages the single static download slot under its lock. If a download is running, it is
        /// cancelled only when older than AutoCancelDownloadTaskMinutes, and the call returns
        /// without starting another, so the next call starts it. If the previous download has
        /// completed, its version is processed first. A new download then always starts, and its
        /// continuation clears the slot and processes the downloaded version if it is present
        /// locally.
        /// </summary>
        private void BeginDownloadPackage(ActualizadorCheckVersionParams checkParams, NuGetVersion version, int IdDocSesion, string IdAplicacion, eOperacionesControlador Operacion)
        {
            try
            {
                lock (lockDownloadTask)
                {
                    if (downloadTask != null && downloadTask.Status == TaskStatus.Running)
                    {
                        // int.Parse throws if this setting is missing, and that exception is
                        // logged and rethrown.
                        int AutoCancelDownloadTaskMinutes = int.Parse(_iconfiguration["Actualizador:AutoCancelDownloadTaskMinutes"]);
                        var dif = (DateTime.Now - downloadTask.StartDateTime);
                        _logger.LogInformation("ActualizadorService.BeginDownloadPackage.DownloadTask.Running");
                        if (dif.TotalMinutes > AutoCancelDownloadTaskMinutes)
                        {
                            downloadTaskCancellationTokenSource.Cancel();
                        }
                        return;
                    }
                    else if (downloadTask != null && downloadTask.Status == TaskStatus.RanToCompletion)
                    {
                        downloadTask = null;

                        var localVersion = GetLocalNuGetVersion(checkParams.PackageName, version);
                        ProcessUpdate(localVersion, IdDocSesion, IdAplicacion, Operacion);
                    }
                    // A cancelled source cannot be reset, so a fresh source and token replace it.
                    // Without this, the new task would start already cancelled.
                    if (downloadTaskCancellationTokenSource.IsCancellationRequested)
                    {
                        downloadTaskCancellationTokenSource = new CancellationTokenSource();
                        downloadTaskCancellationToken = downloadTaskCancellationTokenSource.Token;
                    }
                    downloadTask = new ActualizadorTask(() =>
                    {
                        _logger.LogInformation("ActualizadorService.BeginDownloadPackage.DownloadTask.Start");
                        DownloadPackage(checkParams, checkParams.PackageName, version, IdDocSesion, IdAplicacion, Operacion);

                    }, downloadTaskCancellationToken);

                    downloadTask.Start();
                    downloadTask.ContinueWith(t =>
                    {
                        downloadTask = null;
                        var localVersion = GetLocalNuGetVersion(checkParams.PackageName, version);
                        if (localVersion != null)
                        {
                            ProcessUpdate(localVersion, IdDocSesion, IdAplicacion, Operacion);
                        }

                    });
                }

            }
            catch (Exception e)
            {
                _logger.LogError("ActualizadorService.BeginPrepareUpdate:" + e.ToString());
                throw e;
            }
        }
        /// <summary>
        /// Returns at once when the target already equals the installed version, which is how a
        /// request for the current version ends. Otherwise it follows the same single-slot pattern
        /// as downloads, using AutoCancelPrepareTaskMinutes. The task prepares in this process when
        /// it is the APIActualizador or debug API, and otherwise hands the work to
        /// DoPrepareUpdateAPIActualizador with the session data.
        /// </summary>
        private void BeginPrepareUpdate(NuGetVersion v, int IdDocSesion, string IdAplicacion, eOperacionesControlador Operacion)
        {
            try
            {
                var cnx = new Connection(_dbOptions);
                NuGetVersion currentVersion = ActualizadorHelper.GetCurrentVersion(cnx);

                if (currentVersion.Equals(v))
                {
                    return;
                }


                lock (lockPrepareTask)
                {
                    if (prepareTask != null && prepareTask.Status == TaskStatus.Running)
                    {
                        int AutoCancelPrepareTaskMinutes = int.Parse(_iconfiguration["Actualizador:AutoCancelPrepareTaskMinutes"]);
                        var dif = (DateTime.Now - prepareTask.StartDateTime);

                        if (dif.TotalMinutes > AutoCancelPrepareTaskMinutes)
                        {
                            prepareTaskCancellationTokenSource.Cancel();
                        }
                        return;
                    }

                    if (prepareTaskCancellationTokenSource.IsCancellationRequested)
                    {
                        prepareTaskCancellationTokenSource = new CancellationTokenSource();
                        prepareTaskCancellationToken = prepareTaskCancellationTokenSource.Token;
                    }
                    prepareTask = new ActualizadorTask(() =>
                    {
                        if (IsAPIActualizador() || IsAPIDebug())
                        {
                            DoPrepareUpdate(v);
                        }
                        else
                        {
                            DoPrepareUpdateAPIActualizador(v, IdDocSesion, IdAplicacion, Operacion);
                        }



                    }, prepareTaskCancellationToken);
                    prepareTask.Start();
                }




            }
            catch (Exception e)
            {
                _logger.LogError("ActualizadorService.BeginPrepareUpdate:" + e.ToString());
                throw e;
            }
        }
        /// <summary>
        /// The session claims are read here, on the calling request, and captured by the task
        /// closure. A missing or non-numeric IdDocSesion becomes 0, and a missing ApplicationId
        /// becomes null. pasos is the step count given to the update task, and UpdateStatus turns
        /// it into a percentage. A running update is cancelled only past
        /// AutoCancelUpdateTaskMinutes, and no second update is started while one runs.
        /// </summary>
        private void BeginUpdate(NuGetVersion v, int pasos, ActualizadorUpdateParams data)
        {

            int IdDocSesion;
            string IdAplicacion;
            try
            {
                if (_httpContextAccessor.HttpContext == null)
                {
                    throw new Exception("No ha sido posible recuperar la sesión.");
                }

                IdDocSesion = int.TryParse(_httpContextAccessor.HttpContext.User.FindFirst(c => c.Type == "IdDocSesion")?.Value, out int IdDocSesionInt) ? IdDocSesionInt : 0;

                IdAplicacion = _httpContextAccessor.HttpContext.User.FindFirst(c => c.Type == "ApplicationId")?.Value;

                lock (lockUpdateTask)
                {
                    if (updateTask != null && updateTask.Status == TaskStatus.Running)
                    {
                        int AutoCancelUpdateTaskMinutes = int.Parse(_iconfiguration["Actualizador:AutoCancelUpdateTaskMinutes"]);
                        var dif = (DateTime.Now - updateTask.StartDateTime);
                        if (dif.TotalMinutes > AutoCancelUpdateTaskMinutes)
                        {
                            updateTaskCancellationTokenSource.Cancel();
                        }
                        return;
                    }
                    if (updateTaskCancellationTokenSource.IsCancellationRequested)
                    {
                        updateTaskCancellationTokenSource = new CancellationTokenSource();
                        updateTaskCancellationToken = updateTaskCancellationTokenSource.Token;
                    }
                    updateTask = new ActualizadorUpdateTask(pasos, () =>
                    {
                        if (IsAPIActualizador() || IsAPIDebug())
                        {
                            DoUpdate(v, data);
                        }
                        else
                        {
                            DoUpdateAPIActualizador(v, IdDocSesion, IdAplicacion, data);
                        }
                    }, updateTaskCancellationToken);

                    updateTask.Start();
                }

            }
            catch (Exception e)
            {
                _logger.LogError("ActualizadorService.BeginUpdate:" + e.ToString());
                throw e;
            }

        }
    }

}
