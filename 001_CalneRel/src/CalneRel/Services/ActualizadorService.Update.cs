/*
 * Applies a prepared update to a target version. It finds the newest update record for that
 * version, checks that the record is ready, and resolves the dependency sets of the new and
 * installed top-level packages from the local package repository. For each component (installer,
 * reports, import templates, TPV archive, database) it decides whether to update by comparing the
 * first matching dependency on each side. It locates and checks every source file and destination
 * folder before changing anything. It then marks the record as running, runs the database script
 * through SMO, copies the files, runs the eFactura and service steps, and records success. Any
 * failure is logged, marks the record as failed and is rethrown.
 */
using ApiObjects;
using CalneRel.Exceptions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NuGet.Common;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace CalneRel.Services
{
    public partial class ActualizadorService
    {
        /// <summary>
        /// Runs the whole update to version v; data switches the optional backup, session notices
        /// and single-user mode on or off. Only a record in the ready state is processed. On any
        /// exception the record is set to the failed state and the exception propagates to the
        /// caller.
        /// </summary>
        private void DoUpdate(NuGetVersion v, ActualizadorUpdateParams data)
        {
            // Starts at 0 so the catch block can still log and update even if the record lookup
            // itself fails; in that case the failure update targets id 0.
            int idActualizacion = 0;
            Connection cn = new Connection(_dbOptions);
            try
            {
                // The version is always formatted with four parts, e.g. 5.2.1.0. TOP 1 with
                // descending id picks the newest record when several exist for the same target
                // version.
                object result = cn.GetValue($"SELECT TOP 1 IdActualizacion FROM Ahora_Actualizaciones WHERE VersionDestino = '{v.Major}.{v.Minor}.{v.Patch}.{v.Revision}' ORDER BY IdActualizacion DESC");
                // No row (null) and a NULL column (DBNull) are both treated as a missing record.
                if (result == null || result.Equals(DBNull.Value))
                {
                    throw new Exception("No se encontró registro de actualización");
                }
                idActualizacion = (int)result;
                // The state column is read as an int and cast to the enum, so it must hold a
                // non-null integer value.
                UpdateRecordState estado = (UpdateRecordState)(int)cn.GetValue($"SELECT IdEstado FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
                // Any state other than ready, such as a record already running, finished or
                // cancelled, is rejected before anything is changed.
                if (estado != UpdateRecordState.ListoParaActualizar)
                {
                    throw new Exception($"(DoUpdate) Estado {estado} no válido para el registro de actualización {idActualizacion}");
                }
                // One cache is shared by all dependency and metadata lookups that follow.
                var cache = new SourceCacheContext();
                var repo = ActualizadorHelper.GetLocalPackageRepo();
                var id = ActualizadorHelper.GetPackageName(cn);
                var newPackage = new PackageIdentity(id, v);
                // PackageIdentityComparer makes the set compare packages by id and version, so a
                // package reached through several dependency paths is stored once; the helper
                // fills this set.
                var newDependencies = new HashSet<SourcePackageDependencyInfo>(PackageIdentityComparer.Default);
                ActualizadorHelper.GetPackageDependencies(newPackage, NuGetFramework.AnyFramework, cache, NullLogger.Instance, repo, newDependencies);
                // The installed version comes from the database through the helper, and its
                // dependency graph is resolved from the same local repository as the new one.
                var currentPackage = new PackageIdentity(id, ActualizadorHelper.GetCurrentVersion(cn));
                var currentDependencies = new HashSet<SourcePackageDependencyInfo>(PackageIdentityComparer.Default);
                ActualizadorHelper.GetPackageDependencies(currentPackage, NuGetFramework.AnyFramework, cache, NullLogger.Instance, repo, currentDependencies);
                var currentMSI = currentDependencies.Where(p => p.Id.EndsWith(".MSI", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                var newMSI = newDependencies.Where(p => p.Id.EndsWith(".MSI", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                // A component is flagged for update when either side lacks it, when the ids
                // differ, or when the new version is strictly higher. Example: current 1.2.0 and
                // new 1.3.0 gives true; both 1.2.0 gives false; an MSI present only in the current
                // set gives true, but the null check below then locates nothing. The id comparison
                // here is case-sensitive, while the suffix match ignores case.
                bool updateMSI = currentMSI == null || newMSI == null || !currentMSI.Id.Equals(newMSI.Id) || newMSI.Version > currentMSI.Version;
                string instalador = null;
                string instaladorPlantilla = null;
                if (updateMSI)
                {
                    try
                    {
                        // When the new set has no MSI package, instalador stays null and the copy
                        // step near the end is skipped.
                        var msi = newDependencies.Where(p => p.Id.EndsWith(".MSI", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if (msi != null)
                        {
                            var msiPackage = new PackageIdentity(msi.Id, msi.Version);
                            var metadataResource = repo.GetResource<PackageMetadataResource>();
                            // .Result blocks this thread until the metadata lookup finishes.
                            var msiMetadata = metadataResource.GetMetadataAsync(msiPackage, cache, NullLogger.Instance, CancellationToken.None).Result;
                            if (msiMetadata == null)
                            {
                                throw new Exception("No se encontró el paquete " + msiPackage.ToString() + " en la caché local de paquetes");
                            }
                            // The cast assumes the local repository returns local metadata. The
                            // installer is looked for under content\msi, relative to the folder
                            // that holds the package file.
                            string package = ((LocalPackageSearchMetadata)msiMetadata).PackagePath;
                            string carpeta = new System.IO.DirectoryInfo(package).Parent.FullName;
                            var version = v.ToString();
                            if (version.Split('.').Length == 3)
                            {
                                version = version + ".0";
                            }
                            // For the main package id compared here the suffix is empty; for any
                            // other id the file name gets that id and a space inserted before the
                            // version.
                            string sufijo = id.Equals("RenraviaERP", StringComparison.OrdinalIgnoreCase) ? "" : id + " ";
                            var instaladorPaquete = $"content\\msi\\Instalador Renravia ERP {sufijo}{version}.exe";
                            instalador = System.IO.Path.Combine(carpeta, instaladorPaquete);
                            if (!System.IO.File.Exists(instalador))
                            {
                                throw new Exception("No se encontró el instalador " + instalador);
                            }
                            // The destination is built under PATHACTUALIZACION, which must be set
                            // and exist and must contain an ERP5 subfolder. The destination file
                            // itself need not exist yet.
                            string UpdatePath = cn.GetValue("SELECT Valor FROM Lornevan_Configuracion WHERE Parametro='PATHACTUALIZACION' AND IdDelegacion=-1").ToString();
                            if (string.IsNullOrEmpty(UpdatePath))
                            {
                                throw new Exception("Parámetro PATHACTUALIZACION no establecido.");
                            }
                            if (!System.IO.Directory.Exists(UpdatePath))
                            {
                                throw new Exception("Ruta establecida en PATHACTUALIZACION no encontrada.");
                            }
                            // The trailing separator makes ERP5 a subfolder rather than part of
                            // the last folder name: D:\Upd becomes D:\Upd\ERP5.
                            if (!UpdatePath.EndsWith(@"\"))
                            {
                                UpdatePath += @"\";
                            }
                            UpdatePath += "ERP5";
                            if (!System.IO.Directory.Exists(UpdatePath))
                            {
                                throw new Exception("Ruta ERP5 establecida en PATHACTUALIZACION no encontrada.");
                            }
                            UpdatePath = $@"{UpdatePath}\Instalador Renravia ERP {sufijo}{version}.exe";
                            // This destination is set only when an MSI package exists in the new
                            // set.
                            instaladorPlantilla = UpdatePath;
                        }
                    }
                    catch (Exception exMSI)
                    {
                        // Every locate failure is wrapped with its full inner text. Because this
                        // runs before the record is marked as running, a missing installer fails
                        // the update before the database or any file is touched.
                        throw new Exception("Error localizando instalador." + exMSI.ToString());
                    }
                }
                var currentReports = currentDependencies.Where(p => p.Id.EndsWith(".Reports", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                var newReports = newDependencies.Where(p => p.Id.EndsWith(".Reports", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                // Same update rule as for the installer, applied to the first dependency whose id
                // ends in .Reports.
                bool updateReports = currentReports == null || newReports == null || !currentReports.Id.Equals(newReports.Id) || newReports.Version > currentReports.Version;

                string dirReports = null;
                if (updateReports)
                {
                    try
                    {
                        var reports = newDependencies.Where(p => p.Id.EndsWith(".Reports", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if (reports != null)
                        {
                            var reportsPackage = new PackageIdentity(reports.Id, reports.Version);
                            var metadataResource = repo.GetResource<PackageMetadataResource>();
                            var reportsMetadata = metadataResource.GetMetadataAsync(reportsPackage, cache, NullLogger.Instance, CancellationToken.None).Result;
                            if (reportsMetadata == null)
                            {
                                throw new Exception("No se encontró el paquete " + reportsPackage.ToString() + " en la caché local de paquetes");
                            }
                            string package = ((LocalPackageSearchMetadata)reportsMetadata).PackagePath;
                            string carpeta = new System.IO.DirectoryInfo(package).Parent.FullName;
                            var rutaRelativa = @"content\reports\";
                            // rutaRelativa ends with a separator, so dirReports does too. The copy
                            // loop relies on this when it strips dirReports.Length characters to
                            // get each file's relative path.
                            dirReports = System.IO.Path.Combine(carpeta, rutaRelativa);
                            if (!System.IO.Directory.Exists(dirReports))
                            {
                                throw new Exception("No se encontró el directorio de listados " + dirReports);
                            }
                        }
                    }
                    catch (Exception exReports)
                    {
                        throw new Exception("Error localizando instalador." + exReports.ToString());
                    }
                }
                var currentTemplates = currentDependencies.Where(p => p.Id.EndsWith(".Plantillas", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                var newTemplates = newDependencies.Where(p => p.Id.EndsWith(".Plantillas", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                // Same update rule, applied to the dependency ending in .Plantillas.
                bool updateTemplates = currentTemplates == null || newTemplates == null || !currentTemplates.Id.Equals(newTemplates.Id) || newTemplates.Version > currentTemplates.Version;
                string plantillas = null;
                if (updateTemplates)
                {
                    try
                    {
                        var tpl = newDependencies.Where(p => p.Id.EndsWith(".Plantillas", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if (tpl != null)
                        {
                            var tplPackage = new PackageIdentity(tpl.Id, tpl.Version);
                            var metadataResource = repo.GetResource<PackageMetadataResource>();
                            var tplMetadata = metadataResource.GetMetadataAsync(tplPackage, cache, NullLogger.Instance, CancellationToken.None).Result;
                            if (tplMetadata == null)
                            {
                                throw new Exception("No se encontró el paquete " + tplPackage.ToString() + " en la caché local de paquetes");
                            }
                            string package = ((LocalPackageSearchMetadata)tplMetadata).PackagePath;
                            string carpeta = new System.IO.DirectoryInfo(package).Parent.FullName;
                            var rutaRelativa = @"content\plantillas\Plantillas.zip";
                            // The templates are a single zip file that is later extracted into
                            // PATHIMPORTACION.
                            plantillas = System.IO.Path.Combine(carpeta, rutaRelativa);
                            if (!System.IO.File.Exists(plantillas))
                            {
                                throw new Exception("No se encontró las plantillas de importación " + plantillas);
                            }
                        }
                    }
                    catch (Exception exTpl)
                    {
                        throw new Exception("Error localizando plantillas de importación." + exTpl.ToString());
                    }
                }
                var currentTPV = currentDependencies.Where(p => p.Id.EndsWith(".TPV", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                var newTPV = newDependencies.Where(p => p.Id.EndsWith(".TPV", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                // Same update rule, applied to the dependency ending in .TPV.
                bool updateTPV = currentTPV == null || newTPV == null || !currentTPV.Id.Equals(newTPV.Id) || newTPV.Version > currentTPV.Version;
                string TPV = null;
                if (updateTPV)
                {
                    try
                    {
                        var tpv = newDependencies.Where(p => p.Id.EndsWith(".TPV", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if (tpv != null)
                        {
                            var tpvPackage = new PackageIdentity(tpv.Id, tpv.Version);
                            var metadataResource = repo.GetResource<PackageMetadataResource>();
                            var tpvMetadata = metadataResource.GetMetadataAsync(tpvPackage, cache, NullLogger.Instance, CancellationToken.None).Result;
                            if (tpvMetadata == null)
                            {
                                throw new Exception("No se encontró el paquete " + tpvPackage.ToString() + " en la caché local de paquetes");
                            }
                            string package = ((LocalPackageSearchMetadata)tpvMetadata).PackagePath;
                            string carpeta = new System.IO.DirectoryInfo(package).Parent.FullName;
                            var rutaRelativa = @"content\tpv\AhoraTPV.zip";
                            // The TPV component is a single zip that is later copied as a whole
                            // into the TPV folder.
                            TPV = System.IO.Path.Combine(carpeta, rutaRelativa);
                            if (!System.IO.File.Exists(TPV))
                            {
                                throw new Exception("No se encontró la TPV " + TPV);
                            }
                        }
                    }
                    catch (Exception exTpv)
                    {
                        throw new Exception("Error localizando TPV." + exTpv.ToString());
                    }
                }

                // These three settings are read and checked whether or not any file component will
                // be copied, so an unset or missing PATHLISTADOS or PATHIMPORTACION fails even an
                // update that only touches the database.
                string ListingDirectory = cn.GetValue("SELECT Valor FROM Lornevan_Configuracion WHERE Parametro='PATHLISTADOS' AND IdDelegacion=-1").ToString();
                string PlantillasDirectory = cn.GetValue("SELECT Valor FROM Lornevan_Configuracion WHERE Parametro='PATHIMPORTACION' AND IdDelegacion=-1").ToString();
                string UpdateDirectory = cn.GetValue("SELECT Valor FROM Lornevan_Configuracion WHERE Parametro='PATHACTUALIZACION' AND IdDelegacion=-1").ToString();
                if (string.IsNullOrEmpty(ListingDirectory))
                {
                    throw new Exception("Parámetro PATHLISTADOS no establecido.");
                }
                if (!System.IO.Directory.Exists(ListingDirectory))
                {
                    throw new Exception("Ruta establecida en PATHLISTADOS no encontrada.");
                }
                if (!ListingDirectory.EndsWith(@"\"))
                {
                    ListingDirectory += @"\";
                }
                if (string.IsNullOrEmpty(PlantillasDirectory))
                {
                    throw new Exception("Parámetro PATHIMPORTACION no establecido.");
                }
                if (!System.IO.Directory.Exists(PlantillasDirectory))
                {
                    throw new Exception("Ruta establecida en PATHIMPORTACION no encontrada.");
                }
                if (!ListingDirectory.EndsWith(@"\"))
                {
                    PlantillasDirectory += @"\";
                }
                // The TPV subfolder of PATHACTUALIZACION must already exist. The destination is a
                // fixed file name inside it, which the copy step overwrites.
                UpdateDirectory = System.IO.Path.Combine(UpdateDirectory, "TPV");
                if (!System.IO.Directory.Exists(UpdateDirectory))
                {
                    throw new Exception("Ruta TPV establecida en PATHACTUALIZACION no encontrada.");
                }
                UpdateDirectory = System.IO.Path.Combine(UpdateDirectory, "AhoraTPV.zip");

                // The database package is matched by its exact id, ignoring case, rather than by
                // suffix.
                var currentDB = currentDependencies.Where(p => p.Id.Equals("RenraviaERP.DB", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                var newDB = newDependencies.Where(p => p.Id.Equals("RenraviaERP.DB", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                bool updateDB = currentDB == null || newDB == null || !currentDB.Id.Equals(newDB.Id) || newDB.Version > currentDB.Version;
                // The stored checksum comes from when the script was generated. The live value
                // aggregates name, object id, type and create and modify dates of every row in
                // sys.objects, so creating, dropping or altering an object typically changes it.
                // The check applies only when the database is being updated.
                int checksumScriptActualizacion = (int)cn.GetValue($"SELECT ChecksumDB FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
                int checksumDB = (int)cn.GetValue("SELECT CHECKSUM_AGG(CHECKSUM(name,object_id,type,create_date,modify_date)) FROM SYS.OBJECTS");
                if (updateDB && checksumScriptActualizacion != checksumDB)
                {

                    throw new Exception("Se encontraron modificaciones de estructura de base de datos posteriores a la generación del script de actualización. Es necesario generar nuevo script");
                }
                // A preparation task that is still running is only signalled through its token;
                // this method does not wait for it. Its record, if it has an id, is set to the
                // cancelled state.
                if (prepareTask != null && prepareTask.Status == TaskStatus.Running)
                {
                    prepareTaskCancellationTokenSource.Cancel();
                    if (prepareTask.IdActualizacion != 0)
                    {
                        UpdateLog($"Trabajo de preparación Id Actualización {prepareTask.IdActualizacion} cancelado por ejecución de actualización {idActualizacion}", prepareTask.IdActualizacion);
                        cn.ExecuteSql($"UPDATE Ahora_Actualizaciones SET IdEstado = {(int)UpdateRecordState.Cancelada} WHERE IdActualizacion = {prepareTask.IdActualizacion}");
                    }
                }
                // From here on the record is in the running state, with the execution time
                // stamped. Failures before this point move it from ready straight to failed.
                cn.ExecuteSql($"UPDATE Ahora_Actualizaciones SET IdEstado = {(int)UpdateRecordState.Actualizando}, FechaEjecucion=GETDATE() WHERE IdActualizacion = {idActualizacion}");
                if (updateDB)
                {
                    try
                    {
                        UpdateLog("Iniciando ejecución de script de actualización", idActualizacion);
                        // The script text is fetched only now, after every check has passed.
                        string script = cn.GetValue($"SELECT Script FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}").ToString();
                        // SMO gets its own connection, built from the same connection string with
                        // TrustServerCertificate set to true.
                        var conStrBuilder = new SqlConnectionStringBuilder(cn.GetConnection().ConnectionString);
                        conStrBuilder.TrustServerCertificate = true;
                        using (var cnn = new SqlConnection(conStrBuilder.ConnectionString))
                        {
                            var svrConnection = new Microsoft.SqlServer.Management.Common.ServerConnection(cnn);
                            var server = new Microsoft.SqlServer.Management.Smo.Server(svrConnection);
                            // Class 0, number 0 messages, as produced by PRINT, count as executed
                            // steps and become updateTask's last message, which is how script
                            // progress is reported. Informational messages 15477 and 15519 are
                            // ignored. Messages with a nonzero class are written to the update
                            // log; other class 0 messages are dropped.
                            svrConnection.InfoMessage += (s, e) =>
                            {
                                foreach (SqlError err in e.Errors)
                                {
                                    if (err.Class == 0 && err.Number == 0)
                                    {
                                        updateTask.PasosEjecutados++;
                                        updateTask.LastMessage = err.Message;
                                    }
                                    else
                                    {
                                        if (!(err.Class == 0 && (err.Number == 15477 || err.Number == 15519)))
                                        {
                                            if (err.Class != 0)
                                            {
                                                UpdateLog("ERROR ejecutando script:" + err.Message, idActualizacion);
                                            }
                                        }
                                    }
                                }
                            };
                            try
                            {
                                // Makes a full (non-incremental) database backup to a file device.
                                // The device name is the database name, _Backup_ and a timestamp
                                // to the second, with no folder, so the server resolves where it
                                // is written.
                                if (data.Backup)
                                {
                                    UpdateLog("Realizando copia de seguridad de la base de datos", idActualizacion);
                                    var backup = new Microsoft.SqlServer.Management.Smo.Backup();
                                    backup.Action = Microsoft.SqlServer.Management.Smo.BackupActionType.Database;
                                    backup.Database = conStrBuilder.InitialCatalog;
                                    var item = new Microsoft.SqlServer.Management.Smo.BackupDeviceItem(backup.Database + "_Backup_" + DateTime.Now.ToString("yyyyMMddHHmmss"), Microsoft.SqlServer.Management.Smo.DeviceType.File);
                                    backup.Devices.Add(item);
                                    backup.Incremental = false;
                                    backup.SqlBackup(server);
                                }
                                // Every session of the start application is recorded except the
                                // one whose document id matches data.IdDocSesion, so the caller's
                                // own session is left out of the notice.
                                if (data.EliminarSesiones)
                                {
                                    // Primero insertamos para que los sendusesmsg puedan informar del mensaje a aquellos que no se enteren de que les han desconectado, 
                                    //tanto painicio como los que se tienen que conectar, que es donde verán el mensaje que se establece con el insert
                                    string delSessions = $"INSERT INTO Ahora_Sesion_Desconexion(Spid,IdEmpleado,IdAplic,Desde,IdDocSesion,Mensaje) " +
                                                    $"SELECT Spid,IdEmpleado,IdAplic,'AhoraAPI.ActualizadorService',IdDoc,'Un administrador ha iniciado una actualización de la aplicación. Intente acceder más tarde' " +
                                                    $"FROM Ahora_Sesion WHERE IdAplic='AhoraInicio' AND IdDoc <> {data.IdDocSesion}";
                                    server.ConnectionContext.ExecuteNonQuery(delSessions);
                                }
                                // The shared flag and start time are set before switching.
                                // ROLLBACK IMMEDIATE rolls back and drops other connections so the
                                // switch does not wait for them.
                                if (data.SingleUser)
                                {
                                    singleUserUpdate = true;
                                    singleUserUpdateStart = DateTime.Now;
                                    // From here on, logging goes through the SMO connection, which
                                    // is the one connection left with access once the database is
                                    // single-user.
                                    UpdateLog("Estableciendo modo de usuario único", idActualizacion, server.ConnectionContext);
                                    // Ponemos en modo usuario único la base de datos para la actualización
                                    server.ConnectionContext.ExecuteNonQuery("ALTER DATABASE [" + conStrBuilder.InitialCatalog + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE");
                                }
                                UpdateLog("Ejecutando script de actualización", idActualizacion, server.ConnectionContext);
                                // The whole script is sent through the SMO connection, so any
                                // InfoMessage it raises goes to the handler above.
                                server.ConnectionContext.ExecuteNonQuery(script);
                            }
                            catch (Microsoft.SqlServer.Management.Common.ExecutionFailureException excep)
                            {
                                // SMO wraps SQL failures in ExecutionFailureException. When the
                                // inner error is a SqlException, its procedure, line and message
                                // are surfaced in the new message; otherwise the exception is
                                // rethrown unchanged.
                                if (excep.InnerException != null && excep.InnerException is SqlException)
                                {
                                    SqlException sqlexc = excep.InnerException as SqlException;
                                    throw new Exception($"Procedure:{sqlexc.Procedure},LineNumber:{sqlexc.LineNumber},Message:{sqlexc.Message}", excep);
                                }
                                throw;
                            }
                            finally
                            {
                                // Runs whether the script succeeded or failed, so the database is
                                // returned to multi-user mode. After a 1 s pause a plain SET
                                // MULTI_USER is tried; if that throws, it waits again and retries
                                // with ROLLBACK IMMEDIATE. singleUserUpdate is cleared only when
                                // one of the two switches succeeds.
                                if (data.SingleUser)
                                {
                                    Thread.Sleep(1000);
                                    UpdateLog("Estableciendo modo de usuario múltiple", idActualizacion, server.ConnectionContext);
                                    try
                                    {
                                        // Ponemos en modo multiusuario la base de datos
                                        server.ConnectionContext.ExecuteNonQuery("ALTER DATABASE [" + conStrBuilder.InitialCatalog + "] SET MULTI_USER");
                                    }
                                    catch (Exception excp)
                                    {
                                        Thread.Sleep(1000);
                                        UpdateLog("Forzando modo de usuario múltiple (" + excp.Message + ")", idActualizacion, server.ConnectionContext);
                                        // Ponemos en modo multiusuario la base de datos
                                        server.ConnectionContext.ExecuteNonQuery("ALTER DATABASE [" + conStrBuilder.InitialCatalog + "] SET MULTI_USER WITH ROLLBACK IMMEDIATE");
                                    }
                                    singleUserUpdate = false;
                                }
                            }
                        }
                        UpdateLog("Finalizada ejecución de script de actualización", idActualizacion);
                    }
                    catch (Exception eDB)
                    {
                        // Wraps any failure in this block, including the backup and session steps,
                        // not only the script itself.
                        throw new Exception("Error ejecutando script de actualización:" + eDB.ToString());
                    }
                }
                // File.Copy without overwrite throws when the target exists, so any existing
                // installer is deleted first.
                if (updateMSI && instalador != null)
                {
                    try
                    {
                        UpdateLog("Copiando instalador cliente ERP a " + instaladorPlantilla, idActualizacion);
                        if (System.IO.File.Exists(instaladorPlantilla))
                        {
                            System.IO.File.Delete(instaladorPlantilla);
                        }
                        System.IO.File.Copy(instalador, instaladorPlantilla);
                        UpdateLog("Finalizado copiado instalador cliente ERP", idActualizacion);
                    }
                    catch (Exception eMSI)
                    {
                        throw new Exception("Error copiando instalador cliente ERP:" + eMSI.ToString());
                    }
                }
                if (updateReports && dirReports != null)
                {
                    try
                    {
                        UpdateLog("Copiando informes", idActualizacion);
                        DirectoryInfo d = new DirectoryInfo(dirReports);
                        // Files are collected from all subfolders. Each one gets up to five copy
                        // attempts, 200 ms apart. After the fifth failure it is logged and
                        // skipped, so a locked report does not fail the update.
                        System.IO.FileInfo[] Files = d.GetFiles("*.*", System.IO.SearchOption.AllDirectories);
                        foreach (System.IO.FileInfo file in Files)
                        {
                            int intentos = 5;
                            string destinoArchivo = "";
                            while (intentos > 0)
                            {
                                try
                                {
                                    // Strips the source root to get the relative path:
                                    // ...\content\reports\Ventas\F.rpt gives Ventas\F.rpt, which
                                    // is then placed under PATHLISTADOS.
                                    destinoArchivo = file.FullName.Substring(dirReports.Length);
                                    destinoArchivo = System.IO.Path.Combine(ListingDirectory, destinoArchivo);
                                    // Missing parent folders are created so nested report folders
                                    // are rebuilt at the destination.
                                    string directorio = new DirectoryInfo(destinoArchivo).Parent.FullName;
                                    if (!Directory.Exists(directorio))
                                    {
                                        Directory.CreateDirectory(directorio);
                                    }
                                    file.CopyTo(destinoArchivo, true);
                                    break;
                                }
                                catch (Exception ec)
                                {
                                    intentos -= 1;
                                    Thread.Sleep(200);
                                    if (intentos == 0)
                                    {
                                        UpdateLog($"ERROR copiando {file} a {destinoArchivo}. {ec.Message}", idActualizacion);
                                    }
                                }
                            }
                        }
                        UpdateLog("Finalizado copiado informes", idActualizacion);
                    }
                    catch (Exception eReports)
                    {
                        throw new Exception("Error copiando informes:" + eReports.ToString());
                    }
                }
                if (updateTemplates && plantillas != null)
                {
                    try
                    {
                        UpdateLog("Copiando plantillas", idActualizacion);
                        // Overwrite is enabled, so files in the zip replace existing ones; files
                        // at the destination that are not in the zip are left in place.
                        ZipFile.ExtractToDirectory(plantillas, PlantillasDirectory, true);
                        UpdateLog("Finalizado copiado plantillas", idActualizacion);
                    }
                    catch (Exception eTemplates)
                    {
                        throw new Exception("Error copiando plantillas:" + eTemplates.ToString());
                    }
                }
                if (updateTPV && TPV != null)
                {
                    try
                    {
                        UpdateLog("Copiando TPV", idActualizacion);
                        // The zip is copied with overwrite to the fixed file name built earlier.
                        System.IO.File.Copy(TPV, UpdateDirectory, true);
                        UpdateLog("Finalizado copiado TPV", idActualizacion);
                    }
                    catch (Exception eTPV)
                    {
                        throw new Exception("Error copiando TPV:" + eTPV.ToString());
                    }
                }

                try
                {
                    // Runs whenever the new set contains an .eFactura package, with no version
                    // comparison. A WarningException does not stop the update; any other exception
                    // reaches the outer catch and fails it.
                    var eFactura = newDependencies.Where(p => p.Id.EndsWith(".eFactura", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (eFactura != null)
                    {
                        EFacturaUpdate(v, idActualizacion);
                    }

                }
                catch (WarningException wEx)
                {
                    if (updateTask != null && updateTask.Status == TaskStatus.Running)
                    {
                        // Warnings are appended on new lines, so an existing "A" plus a new "B"
                        // becomes A, a newline, then B. They are kept only while updateTask is
                        // running.
                        updateTask.WarningMessage = string.IsNullOrEmpty(updateTask.WarningMessage) ? wEx.Message : string.Format("{0}{1}{2}", updateTask.WarningMessage, Environment.NewLine, wEx.Message);
                    }
                }

                try
                {
                    // Same pattern for a .Servicio package: it runs on presence alone, and a
                    // WarningException is only recorded as a warning.
                    var svc = newDependencies.Where(p => p.Id.EndsWith(".Servicio", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (svc != null)
                    {
                        ServicioUpdate(v, idActualizacion);
                    }
                }
                catch (WarningException wEx)
                {
                    if (updateTask != null && updateTask.Status == TaskStatus.Running)
                    {
                        updateTask.WarningMessage = string.IsNullOrEmpty(updateTask.WarningMessage) ? wEx.Message : string.Format("{0}{1}{2}", updateTask.WarningMessage, Environment.NewLine, wEx.Message);
                    }
                }

                // After a 1 s pause, APIUpdate runs only when IsAPIActualizador returns true.
                Thread.Sleep(1000);
                if(IsAPIActualizador())
                {
                    APIUpdate(idActualizacion);
                }
                UpdateLog("Actualización finalizada con éxito", idActualizacion);
                // Same padding as for the installer name, so the stored product version always has
                // four parts.
                var versionProducto = v.ToString();
                if (versionProducto.Split('.').Length == 3)
                {
                    versionProducto = versionProducto + ".0";
                }
                // OBJECT_ID returns NULL for a missing object, and ISNULL turns that into 0. When
                // the procedure exists it receives the record id and version and does the
                // finishing work. Otherwise the record is set to OK with an end time, and the
                // product version setting is written directly.
                int existeSpFinActualizacion = Convert.ToInt32(cn.GetValue("SELECT ISNULL(OBJECT_ID('pAhora_Actualizaciones_FinalizarActualizacion'),0)"));
                if (existeSpFinActualizacion == 0)
                {
                    cn.ExecuteSql($"UPDATE Ahora_Actualizaciones SET IdEstado = {(int)UpdateRecordState.ActualizadoOK}, FechaFinEjecucion=GETDATE() WHERE IdActualizacion = {idActualizacion}");
                    cn.ExecuteSql("UPDATE LORNEVAN_Configuracion SET Valor = '" + versionProducto + "' WHERE Parametro = 'PRODUCTO_VERSION'");
                }
                else
                {
                    cn.ExecuteSql($"EXEC pAhora_Actualizaciones_FinalizarActualizacion {idActualizacion},'{versionProducto}'");

                }
                Thread.Sleep(1000);
                // When this process is the API updater, it ends itself only after the success
                // state has been written.
                if (IsAPIActualizador())
                {
                    Process.GetCurrentProcess().Kill();
                }
            }
            catch (Exception eCatch)
            {
                // The error goes to both the logger and the update log, and the record is set to
                // the failed state. idActualizacion is still 0 when the failure happened before
                // the record was found.
                _logger.LogError("ActualizadorService.DoUpdate:" + eCatch.ToString());
                UpdateLog("Error ejecutando actualización:" + eCatch.ToString(), idActualizacion);
                cn.ExecuteSql($"UPDATE Ahora_Actualizaciones SET IdEstado = {(int)UpdateRecordState.ActualizadoKO} WHERE IdActualizacion = {idActualizacion}");
                throw eCatch;
            }
        }
    }
}
