/*
 * A hosted service that periodically looks for a newer stable version of a package on the
 * configured NuGet feeds and mirrors it into a local package repository. StartAsync arms a timer
 * unless the Actualizador settings disable checking. Each DoWork run takes the package name and
 * current version from the database through ActualizadorHelper and picks the highest stable
 * version across all feeds. It downloads that version, with its dependencies, recursively, when it
 * is newer than the database version. Every run then calls CleanOldVersions to prune the local
 * repository relative to the database version.
 */
using ApiObjects;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Packaging.Core;
using NuGet.Packaging;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using System.Linq;

namespace CalneRel.Services
{
    public class CheckVersionsService : IHostedService, IDisposable
    {
        /// <summary>
        /// Incremented atomically because timer callbacks can overlap when a run takes longer than
        /// the period; it feeds only the log line.
        /// </summary>
        private int executionCount = 0;
        private readonly ILogger<CheckVersionsService> _logger;
        private readonly IConfiguration _configuration;
        private readonly IOptions<DatabaseOptions> _dbOptions;
        /// <summary>
        /// Created only when StartAsync enables checking, so StopAsync and Dispose reach it through
        /// null-conditional calls.
        /// </summary>
        private Timer _timer;
        public CheckVersionsService(ILogger<CheckVersionsService> logger, IConfiguration iconfiguration, IOptions<DatabaseOptions> options)
        {
            _logger = logger;
            _configuration = iconfiguration;
            _dbOptions = options;
        }

        public Task StartAsync(CancellationToken stoppingToken)
        {
            // Convert.ToBoolean of a missing key yields false, so checking runs unless the setting
            // is explicitly true.
            if (Convert.ToBoolean(_configuration["Actualizador:APIActualizador"]))
            {
                return Task.CompletedTask;
            }
            _logger.LogInformation("CheckVersionsService Service running.");
            int hoursToSearchForNewVersion = Convert.ToInt32(_configuration["Actualizador:HoursToSearchForNewVersion"]);
            // A missing key also converts to 0, which leaves the service idle with no timer. A
            // non-numeric value throws out of StartAsync.
            if(hoursToSearchForNewVersion == 0) { return Task.CompletedTask; }
            // Due time zero runs the first check right after startup, then every N hours (6 gives
            // a 6-hour period). The wrapper logs exceptions so they do not escape the thread-pool
            // callback.
            _timer = new Timer(state => { try { DoWork(state); } catch (Exception ex) { _logger.LogError("CheckVersionsService.DoWork:" + ex.ToString()); } }, null, TimeSpan.Zero, TimeSpan.FromHours(hoursToSearchForNewVersion));

            return Task.CompletedTask;
        }

        private void DoWork(object state)
        {
            var count = Interlocked.Increment(ref executionCount);
            _logger.LogInformation("CheckVersionsService is working. Count: {Count}", count);

            // The connection is handed to the helper calls that read the current version and the
            // package name from the database.
            Connection connection = new Connection(_dbOptions);
            IEnumerable<string> nugetRepositories = ActualizadorHelper.GetNugetRepositories(_configuration, null);
            NuGetVersion nuGetVersion = null;
            NuGetVersion currentVer = ActualizadorHelper.GetCurrentVersion(connection);
            string remoteRepositoryPath = null;
            // dbVer is the baseline both for deciding whether to download and for what
            // CleanOldVersions keeps.
            NuGetVersion dbVer = ActualizadorHelper.GetCurrentVersion(connection);
            string packageName = ActualizadorHelper.GetPackageName(connection);
            foreach (var repo in nugetRepositories!)
            {
                // Each feed is queried in its own try, so an unreachable feed is logged and the
                // loop moves on to the next one.
                try
                {
                    SourceCacheContext cache = new SourceCacheContext();
                    PackageSource packageSource = new PackageSource(repo);
                    SourceRepository repository = Repository.Factory.GetCoreV3(packageSource);
                    FindPackageByIdResource resource = repository.GetResource<FindPackageByIdResource>();
                    // Result blocks the timer thread until the feed answers.
                    var allVersions = resource.GetAllVersionsAsync(packageName, cache, NullLogger.Instance, CancellationToken.None).Result;
                    // Prerelease versions are excluded. For example, 1.2.0, 1.3.0-beta and 1.2.5
                    // yield 1.2.5.
                    var latestVersion = allVersions.Where(v => !v.IsPrerelease).OrderByDescending(v => v.Version).FirstOrDefault();
                    if(latestVersion != null)
                    {
                        // Keeps the maximum across feeds and records which feed supplied it.
                        // Because the comparison is strict, a tie keeps the earlier feed. For
                        // example, feed A at 1.2.5 and feed B at 1.3.0 select 1.3.0 from B.
                        if(nuGetVersion == null || latestVersion > nuGetVersion)
                        {
                            nuGetVersion = latestVersion;
                            remoteRepositoryPath = repo;
                        }
                    }
                }
                catch (Exception ex)
                {
                    var message = $"CheckVersionsService.DoWork:Error obteniendo paquetes desde {repo}.\r\n{ex}";
                    _logger!.LogError(message);
                }
            }
            
            //bajamos la nueva versión a caché
            if(nuGetVersion != null && nuGetVersion > dbVer) 
            {
                // Reached only when a feed offered a version strictly above dbVer, such as dbVer
                // 1.2.0 against 1.3.0. An equal version skips the download.
                NuGet.Packaging.Core.PackageIdentity packageIdentity = new(packageName, nuGetVersion);
                var cache = new SourceCacheContext();
                PackageSource packageSource = new PackageSource(remoteRepositoryPath);
                SourceRepository repository = Repository.Factory.GetCoreV3(packageSource);
                var metaResource = repository.GetResource<PackageMetadataResource>();
                var checkResult = metaResource.GetMetadataAsync(packageIdentity, cache, NullLogger.Instance, CancellationToken.None).Result;
                // DownloadNuget searches every configured feed again, not only the one recorded in
                // remoteRepositoryPath.
                DownloadNuget(packageName, nuGetVersion);
            }
            //Borramos las versiones más antiguas.
            CleanOldVersions(packageName, new NuGetVersion(dbVer));
        }

        public Task StopAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("CheckVersionsService Service is stopping.");
            // Stops further ticks without disposing the timer. A callback already running is not
            // waited for.
            _timer?.Change(Timeout.Infinite, 0);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
        /// <summary>
        /// Prunes the local repository relative to version, which DoWork passes as the database
        /// version. Older versions are deleted along with those of their direct dependencies that
        /// the kept version does not also use. Newer versions other than the highest local one are
        /// deleted once their file is older than the configured number of days. Any exception
        /// aborts the rest of the pass and is logged.
        /// </summary>
        private void CleanOldVersions(string packageName, NuGetVersion version)
        {
            try
            {
                var cache = new SourceCacheContext();
                SourceRepository localRepository = ActualizadorHelper.GetLocalPackageRepo();
                FindPackageByIdResource resource = localRepository.GetResource<FindPackageByIdResource>();
                var allVersions = resource.GetAllVersionsAsync(packageName, cache, NullLogger.Instance, CancellationToken.None).Result;
                // No prerelease filter here, so the highest local version of any kind is spared
                // from date-based deletion.
                var latestVersion = allVersions.OrderByDescending(v => v.Version).FirstOrDefault();
                // A value of 0, including a missing key, turns off the date-based branch entirely.
                int days = Convert.ToInt32(_configuration["Actualizador:DaysToMaintainPackageCache"]);
                HashSet<SourcePackageDependencyInfo> currentPackages = new HashSet<SourcePackageDependencyInfo>(PackageIdentityComparer.Default);
                // Collects the dependency info of the kept version so that dependencies it shares
                // with older versions are not deleted.
                ActualizadorHelper.GetPackageDependencies(new PackageIdentity(packageName, version), NuGet.Frameworks.NuGetFramework.AnyFramework, cache, NullLogger.Instance, localRepository, currentPackages);
                foreach (var publishedVersion in allVersions)
                {
                    var publishedPackageIdentity = new PackageIdentity(packageName, publishedVersion);
                    // Suppose the kept version depends on Lib 2.0 and an older version depends on
                    // Lib 1.0 and Lib 2.0. Then Lib 1.0 and the older package are deleted, and Lib
                    // 2.0 stays.
                    if (publishedVersion < version)
                    {

                        HashSet<SourcePackageDependencyInfo> availablePackages = new HashSet<SourcePackageDependencyInfo>(PackageIdentityComparer.Default);
                        ActualizadorHelper.GetPackageDependencies(publishedPackageIdentity, NuGet.Frameworks.NuGetFramework.AnyFramework, cache, NullLogger.Instance, localRepository, availablePackages);
                        // Dependencies are read from the first entry of the collected set. An
                        // empty set makes First throw, which ends this cleanup pass through the
                        // outer catch.
                        foreach (var pack in availablePackages.First().Dependencies)
                        {
                            // The dependency is identified by the lower bound of its range, so
                            // [1.0.0, ) maps to Lib 1.0.0.
                            PackageIdentity dependencyPackage = new PackageIdentity(pack.Id, pack.VersionRange.MinVersion);
                            if (currentPackages.Contains(dependencyPackage))
                            {
                                continue;
                            }
                            var dependencyUpdateResource = localRepository.GetResource<PackageUpdateResource>();
                            // The confirm callback always answers true, so deletion proceeds
                            // without prompting, and the API-key callback supplies none.
                            dependencyUpdateResource.Delete(dependencyPackage.Id, dependencyPackage.Version.ToString(), (s) => { return null!; }, (s) => { return true; }, false, NullLogger.Instance);
                        }
                        var packageUpdateResource = localRepository.GetResource<PackageUpdateResource>();
                        packageUpdateResource.Delete(publishedPackageIdentity.Id, publishedPackageIdentity.Version.ToString(), (s) => { return null!; }, (s) => { return true; }, false, NullLogger.Instance);
                    }
                    else if (publishedVersion > version && !publishedVersion.Equals(latestVersion) && days != 0)
                    {
                        //borramos atendiendo a la fecha.
                        var metadataResource = localRepository.GetResource<PackageMetadataResource>();
                        // Only versions strictly newer than the kept one and not the highest local
                        // version reach this age check.
                        var checkResult = metadataResource.GetMetadataAsync(publishedPackageIdentity, cache, NullLogger.Instance, CancellationToken.None).Result;
                        // Only local metadata exposes the .nupkg path needed to read the file's
                        // creation time.
                        if(checkResult != null && checkResult is LocalPackageSearchMetadata)
                        {
                            FileInfo fileSummary = new System.IO.FileInfo((checkResult as LocalPackageSearchMetadata)!.PackagePath);
                            // With days = 7 and a file created 10 days ago, creation plus 7 days
                            // is already 3 days in the past, so the package is deleted.
                            if (fileSummary.CreationTime.AddDays(days) < DateTime.Now)
                            {
                                var packageUpdateResource = localRepository.GetResource<PackageUpdateResource>();
                                packageUpdateResource.Delete(publishedPackageIdentity.Id, publishedPackageIdentity.Version.ToString(), (s) => { return null!; }, (s) => { return true; }, false, NullLogger.Instance);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _logger!.LogError("ActualizadorService.CleanOldVersions:" + ex.ToString());
            }
        }
        /// <summary>
        /// Fetches one package version from every configured feed into the local repository, then
        /// recurses into its direct dependencies. Each call has its own catch. A failure ends the
        /// remaining feeds for that call only, so sibling dependency downloads still run.
        /// </summary>
        private void DownloadNuget(string packageName, NuGetVersion version)
        {
            try
            {

                var cache = new SourceCacheContext();
                SourceRepository localRepository = ActualizadorHelper.GetLocalPackageRepo();
                FindPackageByIdResource resource = localRepository.GetResource<FindPackageByIdResource>();
                var allVersions = resource.GetAllVersionsAsync(packageName, cache, NullLogger.Instance, CancellationToken.None).Result;
                var localVersion = allVersions.Where(v => v.Equals(version)).FirstOrDefault();

                IEnumerable<string> nugetRepositories = ActualizadorHelper.GetNugetRepositories(_configuration, null);
                // There is no break after a successful download, so a version available on several
                // feeds is fetched from each of them.
                foreach (var repo in nugetRepositories!)
                {
                    //descargamos la última versión del paquete.
                    SourceCacheContext cacheContext = new SourceCacheContext();
                    PackageSource packageSource = new PackageSource(repo);
                    SourceRepository repository = Repository.Factory.GetCoreV3(packageSource);
                    FindPackageByIdResource findResource = repository.GetResource<FindPackageByIdResource>();
                    NuGet.Packaging.Core.PackageIdentity packageIdentity = new(packageName, version);
                    // The local repository path is passed as the packages folder the download
                    // result is placed in.
                    DownloadResource downloadResource = repository.GetResourceAsync<DownloadResource>(CancellationToken.None).Result;
                    using DownloadResourceResult resourceResult = downloadResource.GetDownloadResourceResultAsync(packageIdentity, new PackageDownloadContext(cacheContext), localRepository.PackageSource.Source, NullLogger.Instance, CancellationToken.None).Result;
                    // Any status other than Available, such as not found on this feed, moves on to
                    // the next feed.
                    if (resourceResult.Status == DownloadResourceResultStatus.Available)
                    {
                        resource = localRepository.GetResource<FindPackageByIdResource>();
                        allVersions = resource.GetAllVersionsAsync(packageName, cache, NullLogger.Instance, CancellationToken.None).Result;
                        localVersion = allVersions.Where(v => v.Equals(version)).FirstOrDefault();
                        //ya lo descarga.
                        var uriResult = new Uri(repo);
                        // For a file-system feed, the package is extracted into the local
                        // repository by hand with PackageExtractor.
                        if (uriResult.IsFile)
                        {
                            //para nugets locales, los copiamos manualmente.
                            ISettings settings = NuGet.Configuration.Settings.LoadDefaultSettings(localRepository.PackageSource.Source);
                            // Uses v3 save mode and skips XML documentation files. The signing
                            // policy comes from default settings rooted at the local repository
                            // path.
                            PackageExtractionContext context = new PackageExtractionContext(PackageSaveMode.Defaultv3, XmlDocFileSaveMode.Skip, NuGet.Packaging.Signing.ClientPolicyContext.GetClientPolicy(settings, NullLogger.Instance), NullLogger.Instance);
                            // The result stream is treated as a FileStream whose Name is the
                            // .nupkg path on the file feed.
                            IPackageDownloader downloader = new NuGet.Packaging.LocalPackageArchiveDownloader(packageSource.Source, (resourceResult.PackageStream as FileStream)!.Name, packageIdentity, NullLogger.Instance);
                            // Lays the package out in the id/version folder structure that the
                            // local repository uses.
                            var pathResolver = new VersionFolderPathResolver(localRepository.PackageSource.Source);
                            bool result = PackageExtractor.InstallFromSourceAsync(packageIdentity, downloader,
                                pathResolver,
                                context,
                                CancellationToken.None).Result;

                            if(localVersion == null)
                            {
                                resource = localRepository.GetResource<FindPackageByIdResource>();
                                allVersions = resource.GetAllVersionsAsync(packageName, cache, NullLogger.Instance, CancellationToken.None).Result;
                                localVersion = allVersions.Where(v => v.Equals(version)).FirstOrDefault();
                            }
                        }
                        //download dependencies
                        HashSet<SourcePackageDependencyInfo> availablePackages = new HashSet<SourcePackageDependencyInfo>(PackageIdentityComparer.Default);
                        // Dependencies are resolved against the remote feed, not the local
                        // repository.
                        ActualizadorHelper.GetPackageDependencies(packageIdentity, NuGet.Frameworks.NuGetFramework.AnyFramework, cacheContext, NullLogger.Instance, repository, availablePackages);
                        if (availablePackages.Count != 0)
                        {
                            foreach (var pack in availablePackages.First().Dependencies)
                            {
                                // Each dependency is downloaded at the lower bound of its range,
                                // so [2.1.0, ) fetches exactly 2.1.0. Recursion follows the
                                // dependency graph, and every level again tries all feeds.
                                packageIdentity = new PackageIdentity(pack.Id, pack.VersionRange.MinVersion);
                                resource = localRepository.GetResource<FindPackageByIdResource>();
                                allVersions = resource.GetAllVersionsAsync(packageIdentity.Id, cache, NullLogger.Instance, CancellationToken.None).Result;
                                localVersion = allVersions.Where(v => v.Equals(packageIdentity.Version)).FirstOrDefault();
                                DownloadNuget(packageIdentity.Id, packageIdentity.Version);
                            }
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                // Logs and swallows the error, so a failed dependency does not stop its caller's
                // remaining loop.
                _logger!.LogError("CheckVersionsService.DownloadNuget:" + ex.ToString());
            }
        }
    }
}
