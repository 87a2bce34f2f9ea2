/*
 * Static helpers for a NuGet-based updater. They gather candidate package sources from arguments
 * and configuration, and read the installed product version and package name from the database.
 * They also open a local packages folder under the application directory as a v3 source, and walk
 * a package's dependency tree into a shared set. The methods share no state; callers pass in the
 * connection, repository and result set.
 */
using ApiObjects;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;

using NuGet.Frameworks;
using NuGet.Versioning;
using NuGet.Protocol.Core.Types;
using NuGet.Packaging.Core;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Protocol;

namespace CalneRel.Services
{
	public class ActualizadorHelper
	{
		/// <summary>
		/// Order is additional repositories, then the single Actualizador:NugetRepository key, then
		/// the Actualizador:NugetRepositories array. A missing single key adds null, and Distinct
		/// drops repeated entries.
		/// </summary>
		public static IEnumerable<String> GetNugetRepositories(IConfiguration configuration, IEnumerable<String> additionalRepositories)
		{
			List<String> repositories = new List<string>();

			if(additionalRepositories != null)
				repositories.AddRange(additionalRepositories);

			repositories.Add(configuration["Actualizador:NugetRepository"]);
			var repoList = configuration.GetSection("Actualizador:NugetRepositories").Get<String[]>();
			if(repoList != null)
				repositories.AddRange(repoList);

			return repositories.Distinct();
		}

		public static NuGetVersion GetCurrentVersion(Connection cn)
		{
			try
			{
				DataSet ds = cn.GetDataSet("zVersion", CommandType.StoredProcedure, null, null, null);
				DataTable tbl_Version = ds.Tables[0];
				// PRODUCTO_VERSION is preferred. Without it, the version is VERSION plus "." plus
				// HOTFIX, so VERSION "5.2" with HOTFIX "7" gives 5.2.7.0. If VERSION or HOTFIX is
				// also missing, rows[0] throws and the error is wrapped below.
				DataRow[] rows = tbl_Version.Select("Parametro='PRODUCTO_VERSION'");

				String version = "";
				if(rows.Length != 0)
					version = rows[0]["Valor"].ToString();

				if(rows.Length == 0)
				{
					rows = tbl_Version.Select("Parametro='VERSION'");
					version = rows[0]["Valor"].ToString();

					rows = tbl_Version.Select("Parametro='HOTFIX'");
					version += ("." + rows[0]["Valor"].ToString());
				}

				String[] arr = version.Split('.');

				int major = Convert.ToInt32(arr[0]);
				int minor = Convert.ToInt32(arr[1]);
				int patch = Convert.ToInt32(arr[2]);
				int revision = 0;
				if(arr.Length == 4)
					revision = Convert.ToInt32(arr[3]);

				return new NuGetVersion(major, minor,patch, revision);
			}
			catch (Exception ex)
			{
				throw new Exception("ActualizadorService.GetCurrentVersion.Error obteniendo la versión del producto instalado." + ex.Message);
			}
		}

		public static String GetPackageName(Connection cn)
		{
			try
			{
				object val_obj = cn.GetValue("SELECT Valor FROM LORNEVAN_Configuracion WHERE Parametro = 'PRODUCTO_NOMBRE'");
				// A null or empty configured name falls back to the built-in default package name.
				if (val_obj == null || val_obj.ToString().Length == 0)
					return "ZenneDor";

				return val_obj.ToString();
			}
			catch (Exception ex)
			{
				throw ex;
			}

		}

		public static SourceRepository GetLocalPackageRepo()
		{
			try
			{
				// The folder is always the packages subfolder of the application base directory,
				// built with backslash separators and created on first use.
				String folderPath = AppDomain.CurrentDomain.BaseDirectory;
				if (!folderPath.EndsWith("\\"))
					folderPath += "\\";
				folderPath += @"packages\";

				if (!Directory.Exists(folderPath))
					Directory.CreateDirectory(folderPath);

				List<Lazy<INuGetResourceProvider>> providers = new List<Lazy<INuGetResourceProvider>>();
				providers.AddRange(global::NuGet.Protocol.Core.Types.Repository.Provider.GetCoreV3());  // Add v3 API support
				PackageSource packageSource = new PackageSource(folderPath, "local");
				return new SourceRepository(packageSource, providers);
			}
			catch (Exception ex)
			{
				throw ex;
			}

		}

		/// <summary>
		/// Depth-first walk that adds each resolved package to availablePackages. The set doubles
		/// as the visited list, so shared dependencies and cycles are resolved once. Each
		/// dependency is followed at the minimum version of its range. A package the source cannot
		/// resolve is skipped without error, and the calls block on .Result.
		/// </summary>
		public static void GetPackageDependencies(NuGet.Packaging.Core.PackageIdentity package, NuGetFramework framework, NuGet.Protocol.Core.Types.SourceCacheContext cacheContext, NuGet.Common.ILogger logger, SourceRepository sourceRepository, ISet<SourcePackageDependencyInfo> availablePackages)
		{
			if (availablePackages.Contains(package))
				return;

			DependencyInfoResource dependencyInfoResource = sourceRepository.GetResourceAsync<DependencyInfoResource>().Result;
			SourcePackageDependencyInfo dependencyInfo = dependencyInfoResource.ResolvePackage(package, framework, cacheContext, logger, CancellationToken.None).Result;

			if (dependencyInfo == null)
				return;

			availablePackages.Add(dependencyInfo);
			foreach (var dependency in dependencyInfo.Dependencies)
			{
				GetPackageDependencies(new NuGet.Packaging.Core.PackageIdentity(dependency.Id, dependency.VersionRange.MinVersion), framework, cacheContext, logger, sourceRepository, availablePackages);
			}
		}
	}
}
