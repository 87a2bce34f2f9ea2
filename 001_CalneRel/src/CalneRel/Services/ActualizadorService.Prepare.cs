/*
 * Prepares the database side of an update to a target package version. It finds the newest update
 * record for that version, checks that the record's state allows preparation, and resolves the
 * target and currently installed dependency sets from the local NuGet repository. From the package
 * folders it locates the installer, the main dacpac with its hotfix script, and an optional extra
 * .DB package's dacpac. When a schema change is needed, two tasks run side by side: one recompiles
 * objects and stores a checksum of sys.objects, and the other compares each dacpac with the live
 * database and writes a differential script and its step count into the record. The record moves
 * from the preparing state to the script-prepared or error state, and the static SchemaDifferences
 * property hands each comparison result to the deployment contributor named in the deploy options.
 */
using JaltaBex;
using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Dac.Compare;
using Microsoft.SqlServer.Dac.Extensibility;
using Microsoft.SqlServer.Server;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging.Core;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Net.NetworkInformation;

namespace CalneRel.Services
{
    #region Prepare


    public partial class ActualizadorService
    {
        /// <summary>
        /// Prepares the update record for version v and rethrows any failure after logging it and
        /// marking the record as failed. Work done inside the two tasks reports failure through
        /// their bool results and never through this catch, so it is judged after both tasks
        /// finish.
        /// </summary>
        private void DoPrepareUpdate(NuGetVersion v)
        {
            // Declared outside the try so the outer catch can log and update with it; if the
            // lookup fails before it is assigned, those calls run with 0.
            int idActualizacion = 0;
            ApiObjects.Connection cn = new ApiObjects.Connection(_dbOptions);
            try
            {
                object o = cn.GetValue("SELECT TOP 1 IdActualizacion FROM Ahora_Actualizaciones WHERE VersionDestino = '" + v.Major.ToString() + "." + v.Minor.ToString() + "." + v.Patch.ToString() + "." + v.Revision.ToString() + "' ORDER BY IdActualizacion DESC");
                // A missing row and a NULL value are both treated as no record.
                if (o == null || o.Equals(DBNull.Value))
                {
                    throw new Exception("No se encontró registro de actualización");
                }
                // The unboxing cast requires the column to come back as an int.
                idActualizacion = (int)o;

                // The state is read in a second query. The double cast turns the boxed int into
                // the enum and requires a non-null value.
                ApiObjects.UpdateRecordState state = (ApiObjects.UpdateRecordState)(int)cn.GetValue("SELECT IdEstado FROM Ahora_Actualizaciones WHERE IdActualizacion = " + idActualizacion.ToString());
                // The API updater and debug modes also accept a record already in the preparing
                // state, so such a record can be prepared again. Other modes accept only a record
                // that is specifying a version or that failed an earlier preparation.
                if (this.IsAPIActualizador() || this.IsAPIDebug())
                {
                    if (state != ApiObjects.UpdateRecordState.EspecificandoVersion
                        && state != ApiObjects.UpdateRecordState.ErrorPreparandoActualizacion
                        && state != ApiObjects.UpdateRecordState.PreparandoActualizacion)
                    {
                        throw new Exception("(DoPrepareUpdate) Estado " + state.ToString() + " no válido para el registro de actualización " + idActualizacion.ToString());
                    }
                }
                else
                {
                    if (state != ApiObjects.UpdateRecordState.EspecificandoVersion
                        && state != ApiObjects.UpdateRecordState.ErrorPreparandoActualizacion)
                    {
                        throw new Exception("(DoPrepareUpdate) Estado " + state.ToString() + " no válido para el registro de actualización " + idActualizacion.ToString());
                    }
                }

                // The id is written to the shared prepareTask only when it has none yet, so an id
                // that is already set is never overwritten here.
                if (prepareTask != null && prepareTask.IdActualizacion == 0)
                {
                    prepareTask.IdActualizacion = idActualizacion;
                }

                // One cache context is shared by both dependency walks and by every metadata
                // lookup below.
                var cache = new SourceCacheContext();
                var repository = ActualizadorHelper.GetLocalPackageRepo();
                var packageName = ActualizadorHelper.GetPackageName(cn);

                var versionIdentity = new PackageIdentity(packageName, v);
                // PackageIdentityComparer.Default compares id and version, so a package reached
                // through several dependency paths is kept only once. The helper collects into the
                // set passed last, and later steps search that set by id.
                var versionPackages = new HashSet<SourcePackageDependencyInfo>(PackageIdentityComparer.Default);
                ActualizadorHelper.GetPackageDependencies(versionIdentity, NuGetFramework.AnyFramework, cache, NullLogger.Instance, repository, versionPackages);

                // The current version's set is used only to compare its main .DB package with the
                // target's in the decision below.
                var currentVersion = ActualizadorHelper.GetCurrentVersion(cn);
                var currentIdentity = new PackageIdentity(packageName, currentVersion);
                var currentPackages = new HashSet<SourcePackageDependencyInfo>(PackageIdentityComparer.Default);
                ActualizadorHelper.GetPackageDependencies(currentIdentity, NuGetFramework.AnyFramework, cache, NullLogger.Instance, repository, currentPackages);
                // msiPath stays null when no target package id ends in .MSI, and that case is not
                // an error.
                string msiPath = null;
                try
                {
                    #region Localizar MSI

                    var msiPackage = versionPackages.Where(p => p.Id.EndsWith(".MSI", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (msiPackage != null)
                    {
                        PackageIdentity packageIdentity = new PackageIdentity(msiPackage.Id, msiPackage.Version);
                        PackageMetadataResource packageMetadataResource = repository.GetResource<PackageMetadataResource>();

                        // .Result blocks this thread until the asynchronous metadata lookup
                        // completes.
                        IPackageSearchMetadata metadata = packageMetadataResource
                                        .GetMetadataAsync(
                                            packageIdentity,
                                            cache,
                                            NullLogger.Instance,
                                            CancellationToken.None).Result;


                        if (metadata == null)
                        {
                            throw new Exception("No se encontró el paquete " + packageIdentity.ToString() + " en la caché local de paquetes");
                        }
                        string version = v.ToString();
                        if (version.Split('.').Length == 3)
                        {
                            version = version + ".0";
                        }
                        // The cast assumes the repository is local. PackagePath points at the
                        // package file, so its parent directory is the unpacked package folder
                        // that the relative paths below start from.
                        string localPath = ((LocalPackageSearchMetadata)metadata).PackagePath;
                        string localDir = new DirectoryInfo(localPath).Parent.FullName; //desde donde nos bajamos el paquete.
                        // For the main package the tag is empty. Any other package name is
                        // inserted with a trailing space, so package Foo at 5.2.1 gives a file
                        // name ending in "Foo 5.2.1.0.exe" under content\msi.
                        string tag = packageName.Equals("RenraviaERP", StringComparison.OrdinalIgnoreCase) ? "" : packageName + " ";
                        version = "content\\msi\\Instalador Renravia ERP " + tag + version + ".exe";
                        msiPath = Path.Combine(localDir, version);
                        if (!File.Exists(msiPath))
                        {
                            throw new Exception("No se encontró el instalador " + msiPath);
                        }
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    // Every failure in this block, including the not-found cases above, is
                    // rethrown with the full text of the inner exception in one message.
                    throw new Exception("Error localizando instalador." + ex.ToString());
                }
                #region Comprobaciones previas para comenzar a preparar
                {
                    // All three configured folders must be set and must exist. These checks run
                    // before the record is set to preparing, and any failure here reaches the
                    // outer catch, which sets the error state.
                    string pathActualizacion = cn.GetValue(@"SELECT Valor FROM Lornevan_Configuracion WHERE Parametro='PATHACTUALIZACION' AND IdDelegacion=-1").ToString();
                    if (string.IsNullOrEmpty(pathActualizacion))
                    {
                        throw new Exception("Parámetro PATHACTUALIZACION no establecido.");
                    }
                    if (!Directory.Exists(pathActualizacion))
                    {
                        throw new Exception("Ruta establecida en PATHACTUALIZACION no encontrada.");
                    }
                    string pathListados = cn.GetValue(@"SELECT Valor FROM Lornevan_Configuracion WHERE Parametro='PATHLISTADOS' AND IdDelegacion=-1").ToString();
                    if (string.IsNullOrEmpty(pathListados))
                    {
                        throw new Exception("Parámetro PATHLISTADOS no establecido.");
                    }
                    if (!Directory.Exists(pathListados))
                    {
                        throw new Exception("Ruta establecida en PATHLISTADOS no encontrada.");
                    }
                    string pathImport = cn.GetValue(@"SELECT Valor FROM Lornevan_Configuracion WHERE Parametro='PATHIMPORTACION' AND IdDelegacion=-1").ToString();
                    if (string.IsNullOrEmpty(pathImport))
                    {
                        throw new Exception("Parámetro PATHIMPORTACION no establecido.");
                    }
                    if (!Directory.Exists(pathImport))
                    {
                        throw new Exception("Ruta establecida en PATHIMPORTACION no encontrada.");
                    }

                }
                #endregion
                #region Localiza DACPAC
                // Both paths stay null when the target set has no main .DB package. In that case
                // prepareDatabase below is false and the main comparison never reads them.
                string dacpacPath = null;
                string hotfixPath = null;
                try
                {

                    var erpDbPackage = versionPackages.Where(p => p.Id.Equals("RenraviaERP.DB", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (erpDbPackage != null)
                    {
                        PackageIdentity packageIdentity = new PackageIdentity(erpDbPackage.Id, erpDbPackage.Version);
                        PackageMetadataResource packageMetadataResource = repository.GetResource<PackageMetadataResource>();

                        IPackageSearchMetadata metadata = packageMetadataResource
                                        .GetMetadataAsync(
                                            packageIdentity,
                                            cache,
                                            NullLogger.Instance,
                                            CancellationToken.None).Result;


                        if (metadata == null)
                        {
                            throw new Exception("No se encontró el paquete " + packageIdentity.ToString() + " en la caché local de paquetes");
                        }
                        string localPath = ((LocalPackageSearchMetadata)metadata).PackagePath;
                        string localDir = new DirectoryInfo(localPath).Parent.FullName;
                        // The main dacpac has a fixed file name under content\db in the package
                        // folder.
                        dacpacPath = Path.Combine(localDir, "content", "db", "ERPRenraviaSoluciones.dacpac");
                        if (!File.Exists(dacpacPath))
                        {
                            throw new Exception("No se encontró el fichero " + dacpacPath);
                        }
                        // The hotfix name uses the .DB package's own version rather than v, e.g.
                        // version 5.2.1 gives content\db\hotfix-5.2.1.0.v5.sql. The dacpac and the
                        // hotfix must both exist.
                        string version = packageIdentity.Version.ToString();
                        if (version.Split('.').Length == 3)
                        {
                            version = version + ".0";
                        }
                        version = Path.Combine("content", "db", "hotfix-" + version + ".v5.sql");
                        hotfixPath = Path.Combine(localDir, version);
                        if (!File.Exists(hotfixPath))
                        {
                            throw new Exception("No se encontró el fichero " + hotfixPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Error localizando DacPac." + ex.ToString());
                }
                #endregion
                #region Localiza DACPAC externo
                string externalDacPacPath = null;
                try
                {
                    // The extra database package is the first package whose id ends in .DB,
                    // ignoring case, other than the main .DB package.
                    var externalDbPackage = versionPackages.Where(p => p.Id.EndsWith(".DB", StringComparison.OrdinalIgnoreCase) && !p.Id.Equals("RenraviaERP.DB", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (externalDbPackage != null)
                    {
                        PackageIdentity packageIdentity = new PackageIdentity(externalDbPackage.Id, externalDbPackage.Version);
                        PackageMetadataResource packageMetadataResource = repository.GetResource<PackageMetadataResource>();

                        IPackageSearchMetadata metadata = packageMetadataResource
                                        .GetMetadataAsync(
                                            packageIdentity,
                                            cache,
                                            NullLogger.Instance,
                                            CancellationToken.None).Result;


                        if (metadata == null)
                        {
                            throw new Exception("No se encontró el paquete " + packageIdentity.ToString() + " en la caché local de paquetes");
                        }
                        string localPath = ((LocalPackageSearchMetadata)metadata).PackagePath;
                        string localDir = new DirectoryInfo(localPath).Parent.FullName;
                        // The trailing separator matters, because the copy below builds target
                        // paths by plain string concatenation onto localDir.
                        localDir = Path.Combine(localDir, @"content\db\");
                        // The file to look for is the id with ".DB" removed plus ".dacpac", e.g.
                        // "Cliente.DB" gives "Cliente.dacpac". The first file in content\db whose
                        // name ends with that text, ignoring case, is taken.
                        string dbName = externalDbPackage.Id.Replace(".DB", "") + ".dacpac";
                        var files = Directory.GetFiles(localDir, "*.dacpac");
                        foreach (var file in files)
                        {
                            if (file.EndsWith(dbName, StringComparison.OrdinalIgnoreCase))
                            {
                                externalDacPacPath = file;
                                break;
                            }
                        }
                        if (externalDacPacPath == null)
                        {
                            throw new Exception("No se encontró el fichero " + dbName + " DacPac en " + localDir);
                        }

                        // Every .dacpac beside the main dacpac is copied into the extra package's
                        // content\db folder, overwriting files of the same name. When there is no
                        // main dacpac the list is empty and nothing is copied.
                        string[] infFiles = dacpacPath == null ? Array.Empty<string>() : Directory.GetFiles(dacpacPath.Substring(0, dacpacPath.LastIndexOf('\\')), "*.dacpac");
                        foreach (var f in infFiles)
                        {
                            string newFile = localDir + f.Substring(f.LastIndexOf("\\") + 1);
                            File.Copy(f, newFile, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Error localizando DacPac." + ex.ToString());
                }
                #endregion
                // Actualizar estado en base de datos
                cn.ExecuteSql("UPDATE Ahora_Actualizaciones SET IdEstado = " + ((int)ApiObjects.UpdateRecordState.PreparandoActualizacion).ToString() + ", Script='', PasosScript=0, FechaPreparacion=GETDATE() WHERE IdActualizacion = " + idActualizacion.ToString());

                UpdateLog("Iniciando preparación de actualización", idActualizacion);

                // These repeat the earlier lookups so that the decision below compares the target
                // main .DB package with the current one.
                var dbPackage = versionPackages.Where(p => p.Id.Equals("RenraviaERP.DB", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                var currentDbPackage = currentPackages.Where(p => p.Id.Equals("RenraviaERP.DB", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                var externalDatabaseVersion = versionPackages.Where(p => p.Id.EndsWith(".DB", StringComparison.OrdinalIgnoreCase) && !p.Id.Equals("RenraviaERP.DB", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                // A schema comparison is needed when the target has the main .DB package and the
                // current set lacks it, has a different id (compared case-sensitively), or has a
                // lower version. For example, current 5.1.0 and target 5.2.0 gives true, and equal
                // versions give false.
                bool prepareDatabase = dbPackage != null && (currentDbPackage == null || !dbPackage.Id.Equals(currentDbPackage.Id) || dbPackage.Version > currentDbPackage.Version);

                // With no main schema change and no extra .DB package, the record goes straight to
                // script-prepared with an empty script, zero steps and ChecksumDB 0, and neither
                // task runs.
                if (!prepareDatabase && externalDatabaseVersion == null)
                {
                    // dbPackage may be null here, and string concatenation then adds nothing to
                    // the message.
                    UpdateLog("Se omite comprobáción y comparación de esquemas ya que se detecta la misma versión de base de datos." + dbPackage, idActualizacion);
                    cn.ExecuteSql("UPDATE Ahora_Actualizaciones SET IdEstado = " + ((int)ApiObjects.UpdateRecordState.ScriptPreparado).ToString() + ", Script = '', PasosScript = 0, ChecksumDB = 0, FechaFinPreparacion=GETDATE() WHERE IdActualizacion = " + idActualizacion.ToString());

                }
                else
                {
                    // t1 opens its own connection because it runs at the same time as t2, which
                    // uses cn. It reports failure by returning false, so Task.WaitAll never sees
                    // an exception from it.
                    var t1 = Task.Run(() =>
                    {
                        try
                        {
                            ApiObjects.Connection _cn = new ApiObjects.Connection(_dbOptions);

                            UpdateLog("Ejecutando recompilación de objetos", idActualizacion);
                            _cn.ExecuteSql("zRecompilaTodo 0,1");
                            // The checksum is aggregated over name, object_id, type and the dates
                            // of every row in sys.objects, taken after the recompilation, and
                            // stored on the record as ChecksumDB.
                            int checksumDB = (int)_cn.GetValue("SELECT CHECKSUM_AGG(CHECKSUM(name,object_id,type,create_date,modify_date)) FROM SYS.OBJECTS");
                            _cn.ExecuteSql("UPDATE Ahora_Actualizaciones SET ChecksumDB = " + checksumDB.ToString() + " WHERE IdActualizacion = " + idActualizacion.ToString());
                            UpdateLog("Recompilación de objetos ejecutada con éxito", idActualizacion);
                            return true;
                        }
                        catch (Exception ex)
                        {
                            UpdateLog("Error ejecutando recompilación de objetos:" + ex.Message, idActualizacion);
                            _logger.LogError("ActualizadorService.DoPrepareUpdate.zRecompilaTodo:" + ex.ToString());
                            return false;
                        }
                    });


                    // t2 builds the differential script: first the main dacpac when
                    // prepareDatabase is true, then the extra dacpac when one exists. Both
                    // branches write into the same record.
                    var t2 = Task.Run(() =>
                    {
                        try
                        {
                            string dbName = _dbOptions.Value.Database;
                            // GetTempFileName creates an empty temporary file, and its path is
                            // given as the script output path for publishing.
                            string scriptTempFile = Path.GetTempFileName();
                            int tentatives = 0;
                            DacPackage dacpac = null;

                            // Convert.ToBoolean returns false for a null string, so a missing key
                            // means only the important messages are logged.
                            bool all = Convert.ToBoolean(_iconfiguration["Actualizador:PrepareVerbose"]);
                            if (prepareDatabase)
                            {
                                // Loading is retried every 10 seconds. The eleventh failure
                                // rethrows, so there are at most 11 attempts and 10 waits.
                                while (true)
                                {
                                    try
                                    {
                                        dacpac = DacPackage.Load(dacpacPath);
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        tentatives++;
                                        if (tentatives > 10) { throw ex; }
                                        Thread.Sleep(10000);
                                    }
                                }

                                // DacServices gets its own connection string built from the
                                // options; the comparison target below uses cn's connection string
                                // instead.
                                var dacServices = new DacServices($"Data Source={_dbOptions.Value.Server};Initial Catalog={_dbOptions.Value.Database};User Id={_dbOptions.Value.User};Password={_dbOptions.Value.Password};Trust Server Certificate=True;Encrypt=False");

                                PublishOptions publishOptions = new()
                                {
                                    DatabaseScriptPath = scriptTempFile,
                                    DeployOptions = GetDacDeployOptions()
                                };
                                // The backup flag comes from configuration, and a missing key
                                // gives false.
                                publishOptions.DeployOptions.BackupDatabaseBeforeChanges = Convert.ToBoolean(_iconfiguration["Actualizador:BackupDatabase"]);

                                UpdateLog("Calculando script diferencial de estructura", idActualizacion);
                                // The loop repeats only through the continue for the retryable
                                // comparison error. Success breaks out, other failures throw, and
                                // the retries have no cap.
                                while (true)
                                {
                                    try
                                    {
                                        // Cancellation is checked at the start of every pass. The
                                        // exception ends in t2's catch, which returns false, and
                                        // the code after WaitAll then leaves the record in the
                                        // preparing state.
                                        prepareTaskCancellationToken.ThrowIfCancellationRequested();
                                        // Source = dacpac
                                        SchemaCompareDacpacEndpoint source = new SchemaCompareDacpacEndpoint(dacpacPath);
                                        // Target = Database
                                        string _cs = cn.GetConnection().ConnectionString;
                                        // The check is a plain substring match, so the setting is
                                        // appended only when that exact spelling is absent.
                                        if (!_cs.Contains("Trust Server Certificate"))
                                        {
                                            _cs = _cs + ";Trust Server Certificate = true";
                                        }
                                        SchemaCompareDatabaseEndpoint target = new SchemaCompareDatabaseEndpoint(_cs);

                                        // Construir comparación y ejecutarla
                                        SchemaComparison schemaComparison = new SchemaComparison(source, target) { Options = GetDacDeployOptions() };
                                        DateTime desde = DateTime.Now;
                                        SchemaComparisonResult schemaComparisonResult = schemaComparison.Compare();

                                        // Coamprobar resultado
                                        var messages = schemaComparisonResult.GetErrors();
                                        string errores = "";
                                        // An invalid result is retried only when it holds an error
                                        // with no element type and number 0 while either model is
                                        // missing. Otherwise the texts of all error messages are
                                        // joined and thrown.
                                        if (!schemaComparisonResult.IsValid)
                                        {
                                            bool retry = false;
                                            foreach (var item in messages)
                                            {
                                                if (item.MessageType == DacMessageType.Error && item.ElementType == null && item.Number == 0)
                                                {
                                                    // El "Comparando inicio" a veces devuelve un error completamente skjdfskdf sin Number ni ElementType. Parece un bug de la API que salta por interbloqueo entre el comando que ejecuta la comparación
                                                    // y otro interno de la propia API. 
                                                    if (schemaComparisonResult.SourceModel == null || schemaComparisonResult.TargetModel == null)
                                                    {
                                                        if (all) UpdateLog($"[{item.MessageType}]:{item.Message}", idActualizacion);
                                                        UpdateLog("Reintentando comparación de esquemas por interbloqueo. Por favor espere.", idActualizacion);
                                                        retry = true;
                                                        // The break leaves the message loop at once, so the
                                                        // error texts gathered so far are dropped when a
                                                        // retry follows.
                                                        break;
                                                    }
                                                }
                                                if (item.MessageType == DacMessageType.Error)
                                                {
                                                    errores = errores + item.Message + "\r\n";
                                                }
                                            }
                                            if (retry) { continue; }
                                            else
                                            {
                                                throw new Exception("Error ejecutando comparación de esquemas:" + errores);
                                            }
                                        }
                                        // A valid result can still carry messages. The
                                        // ISqlSecurable cast error and the listed message numbers
                                        // are logged only in verbose mode, and every other warning
                                        // or error is always logged.
                                        foreach (var item in messages)
                                        {
                                            if (item.MessageType == DacMessageType.Error && item.ElementType == null && item.Number == 0
                                                && item.Exception is InvalidCastException && item.Message.Contains("ISqlSecurable"))
                                            {
                                                if (all) UpdateLog($"[{item.MessageType}]:{item.Message}", idActualizacion);
                                            }
                                            else if (item.MessageType == DacMessageType.Warning || item.MessageType == DacMessageType.Error)
                                            {
                                                if (item.Number != 72015 && item.Number != 72030 && item.Number != 72031 && item.Number != 72032)
                                                {
                                                    UpdateLog($"[{item.MessageType}]:{item.Message}", idActualizacion);
                                                }
                                                else
                                                {
                                                    if (all) UpdateLog($"[{item.MessageType}]:{item.Message}", idActualizacion);
                                                }
                                            }
                                        }
                                        UpdateLog("Generando script diferencial.", idActualizacion);
                                        // The differences are published through the static
                                        // property of the contributor type that the deploy options
                                        // name, right before Script runs. The extra-dacpac branch
                                        // later overwrites the same static value.
                                        HotfixScriptContributor.SchemaDifferences = schemaComparisonResult.Differences;


                                        // Script produces the deployment text for dbName without
                                        // applying it, and DatabaseScript holds that text.
                                        PublishResult result = dacServices.Script(dacpac, dbName, publishOptions);
                                        DateTime hasta = DateTime.Now;
                                        var elapsed = hasta - desde;
                                        string scriptBD = result.DatabaseScript;
                                        // Cargamos Hotfix
                                        string hf = File.ReadAllText(hotfixPath);
                                        // Sustituimos marcador de especificación de estructura por el script generado
                                        scriptBD = hf.Replace("--[@MARCADORSCRIPTESTRUCTURA@]", scriptBD);
                                        // Splitting uses Environment.NewLine, so lines separated
                                        // in any other way stay joined and are counted as one.
                                        var lineas = scriptBD.Split(Environment.NewLine);
                                        int pasos = 0;
                                        // Each step is a line starting with "print" in any case,
                                        // with no leading whitespace allowed. Thread-local
                                        // subtotals are merged with Interlocked.Add, so three
                                        // PRINT lines give PasosScript 3.
                                        Parallel.ForEach(lineas,
                                        () => 0,
                                        (linea, loop, subtotal) =>
                                        {
                                            subtotal += linea.ToLower().StartsWith("print") ? 1 : 0;
                                            return subtotal;
                                        },
                                        subtotal =>
                                        {
                                            Interlocked.Add(ref pasos, subtotal);
                                        });

                                        // A copy of the script is written beside the main dacpac
                                        // under the name script.yyyyMMdd_HHmmss.sql, using local
                                        // time.
                                        string dir = new DirectoryInfo(dacpacPath).Parent.FullName;
                                        string nombreLog = dir + @"\script." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".sql";
                                        File.WriteAllText(nombreLog, scriptBD);
                                        // Single quotes are doubled so the script can be embedded
                                        // in a SQL string literal. This branch replaces Script and
                                        // PasosScript outright.
                                        scriptBD = scriptBD.Replace("'", "''");
                                        cn.ExecuteSql("UPDATE Ahora_Actualizaciones SET Script='" + scriptBD + "',PasosScript=" + pasos + " WHERE IdActualizacion = " + idActualizacion);
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any failure in the pass leaves the retry loop and
                                        // reaches t2's outer catch.
                                        throw ex;
                                    }
                                }
                            }

                            #region Script diferencial del DmlAnterior
                            // This branch runs whether or not the main comparison ran. It uses the
                            // extra dacpac with its own deploy options and applies no hotfix
                            // wrapping.
                            if (externalDatabaseVersion != null)
                            {
                                DacPackage dacpacPrevious = null;
                                // The retry counter is reset so the extra dacpac gets its own 11
                                // load attempts.
                                tentatives = 0;
                                while (true)
                                {
                                    try
                                    {
                                        dacpacPrevious = DacPackage.Load(externalDacPacPath);
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        tentatives++;
                                        if (tentatives > 10) { throw ex; }
                                        Thread.Sleep(10000);
                                    }
                                }

                                var dacServices = new DacServices($"Data Source={_dbOptions.Value.Server};Initial Catalog={_dbOptions.Value.Database};User Id={_dbOptions.Value.User};Password={_dbOptions.Value.Password};Trust Server Certificate=True;Encrypt=False");

                                // A fresh temporary file is used so this script does not write
                                // over the main branch's output path.
                                scriptTempFile = Path.GetTempFileName();
                                PublishOptions publishOptions = new()
                                {
                                    DatabaseScriptPath = scriptTempFile,
                                    DeployOptions = GetExternalDacDeployOptions()
                                };

                                UpdateLog("Calculando script diferencial personalizado de estructura", idActualizacion);
                                while (true)
                                {
                                    try
                                    {
                                        // Cancellation is checked on each pass here too.
                                        prepareTaskCancellationToken.ThrowIfCancellationRequested();
                                        // Source = dacpac
                                        SchemaCompareDacpacEndpoint source = new SchemaCompareDacpacEndpoint(externalDacPacPath);
                                        // Target = Database
                                        string _cs = cn.GetConnection().ConnectionString;
                                        if (!_cs.Contains("Trust Server Certificate"))
                                        {
                                            _cs = _cs + ";Trust Server Certificate = true";
                                        }
                                        SchemaCompareDatabaseEndpoint target = new SchemaCompareDatabaseEndpoint(_cs);


                                        // Construir comparación y ejecutarla
                                        SchemaComparison schemaComparison = new SchemaComparison(source, target) { Options = GetExternalDacDeployOptions() };
                                        DateTime desde = DateTime.Now;
                                        SchemaComparisonResult schemaComparisonResult = schemaComparison.Compare();

                                        // Coamprobar resultado
                                        var messages = schemaComparisonResult.GetErrors();
                                        string errores = "";
                                        if (!schemaComparisonResult.IsValid)
                                        {
                                            bool retry = false;
                                            foreach (var item in messages)
                                            {
                                                // The retry rule is the same as in the main
                                                // comparison.
                                                if (item.MessageType == DacMessageType.Error && item.ElementType == null && item.Number == 0)
                                                {
                                                    // El "Comparando inicio" a veces devuelve un error completamente skjdfskdf sin Number ni ElementType. Parece un bug de la API que salta por interbloqueo entre el comando que ejecuta la comparación
                                                    // y otro interno de la propia API. 
                                                    if (schemaComparisonResult.SourceModel == null || schemaComparisonResult.TargetModel == null)
                                                    {
                                                        if (all) UpdateLog($"[{item.MessageType}]:{item.Message}", idActualizacion);
                                                        UpdateLog("Reintentando comparación de esquemas por interbloqueo. Por favor espere.", idActualizacion);
                                                        retry = true;
                                                        break;
                                                    }
                                                }
                                                if (item.MessageType == DacMessageType.Error)
                                                {
                                                    errores = errores + item.Message + "\r\n";
                                                }
                                            }
                                            if (retry) { continue; }
                                            else
                                            {
                                                throw new Exception("Error ejecutando comparación de esquemas:" + errores);
                                            }
                                        }
                                        foreach (var item in messages)
                                        {
                                            if (item.MessageType == DacMessageType.Error && item.ElementType == null && item.Number == 0
                                                && item.Exception is InvalidCastException && item.Message.Contains("ISqlSecurable"))
                                            {
                                                if (all) UpdateLog($"[{item.MessageType}]:{item.Message}", idActualizacion);
                                            }
                                            else if (item.MessageType == DacMessageType.Warning || item.MessageType == DacMessageType.Error)
                                            {
                                                // The quiet list here also includes number 1236, and
                                                // matching messages are logged only in verbose mode.
                                                if (item.Number != 72015 && item.Number != 72030 && item.Number != 72031 && item.Number != 72032 && item.Number != 1236)
                                                {
                                                    UpdateLog($"[{item.MessageType}]:{item.Message}", idActualizacion);
                                                }
                                                else
                                                {
                                                    if (all) UpdateLog($"[{item.MessageType}]:{item.Message}", idActualizacion);
                                                }
                                            }
                                        }
                                        UpdateLog("Generando script diferencial personalizado.", idActualizacion);
                                        // This overwrites the differences left by the main
                                        // comparison before the second Script call.
                                        HotfixScriptContributor.SchemaDifferences = schemaComparisonResult.Differences;
                                        PublishResult result = dacServices.Script(dacpacPrevious, dbName, publishOptions);
                                        DateTime hasta = DateTime.Now;
                                        var elapsed = hasta - desde;
                                        string scriptBD = result.DatabaseScript;
                                        var lineas = scriptBD.Split(Environment.NewLine);
                                        int pasos = 0;
                                        // Steps are counted the same way as for the main script.
                                        Parallel.ForEach(lineas,
                                        () => 0,
                                        (linea, loop, subtotal) =>
                                        {
                                            subtotal += linea.ToLower().StartsWith("print") ? 1 : 0;
                                            return subtotal;
                                        },
                                        subtotal =>
                                        {
                                            Interlocked.Add(ref pasos, subtotal);
                                        });

                                        // The log copy goes beside the extra dacpac rather than
                                        // the main one.
                                        string dir = new DirectoryInfo(externalDacPacPath).Parent.FullName;
                                        string nombreLog = dir + @"\script." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".sql";
                                        File.WriteAllText(nombreLog, scriptBD);
                                        scriptBD = scriptBD.Replace("'", "''");
                                        // ISNULL lets the script and step count be appended to
                                        // whatever the main branch stored, or to nothing when that
                                        // branch did not run. Example: 4 main steps plus 2 here
                                        // gives PasosScript 6.
                                        cn.ExecuteSql("UPDATE Ahora_Actualizaciones SET Script=ISNULL(Script,'') + '" + scriptBD + "',PasosScript=ISNULL(PasosScript,0) + " + pasos + " WHERE IdActualizacion = " + idActualizacion);
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        throw ex;
                                    }
                                }
                            }
                            #endregion
                            // Reached only after every branch that ran has stored its script.
                            UpdateLog("Script diferencial de estructura generado correctamente", idActualizacion);
                            return true;
                        }
                        catch (Exception ex)
                        {
                            // t2 reports failure through its result rather than an exception, like
                            // t1.
                            UpdateLog("Error calculando script diferencial:" + ex.Message, idActualizacion);
                            _logger.LogError("ActualizadorService.DoPrepareUpdate.CalculaScript:" + ex.ToString());
                            return false;
                        }
                    });
                    // Both task bodies catch their own exceptions, so WaitAll returns normally and
                    // only the bool results decide the outcome.
                    Task.WaitAll(t2, t1);
                    // The record becomes script-prepared only when both tasks succeed, and
                    // ChecksumDB then holds t1's value.
                    if (t2.Result && t1.Result)
                    {
                        cn.ExecuteSql("UPDATE Ahora_Actualizaciones SET IdEstado = " + ((int)ApiObjects.UpdateRecordState.ScriptPreparado).ToString() + ", FechaFinPreparacion=GETDATE() WHERE IdActualizacion = " + idActualizacion.ToString());
                    }
                    else if (!prepareTaskCancellationToken.IsCancellationRequested)
                    {
                        cn.ExecuteSql("UPDATE Ahora_Actualizaciones SET IdEstado = " + ((int)ApiObjects.UpdateRecordState.ErrorPreparandoActualizacion).ToString() + " WHERE IdActualizacion = " + idActualizacion.ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                // This catch handles failures outside the tasks. It logs them, adds a log entry
                // for the record, sets the error state (with id 0 if the lookup never succeeded)
                // and rethrows.
                _logger.LogError("ActualizadorService.DoPrepareUpdate:" + ex.ToString());
                UpdateLog("Error preparando actualización:" + ex.ToString(), idActualizacion);
                cn.ExecuteSql("UPDATE Ahora_Actualizaciones SET IdEstado = " + ((int)ApiObjects.UpdateRecordState.ErrorPreparandoActualizacion).ToString() + " WHERE IdActualizacion = " + idActualizacion.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Opciones de despliegue del dacpac del ERP, con el contribuidor que adapta el script al hotfix
        /// </summary>
        private DacDeployOptions GetDacDeployOptions()
        {
            // The contributor is named by its full type name, which the DacFx deployment engine
            // uses to find the matching deployment contributor.
            return new DacDeployOptions
            {
                AdditionalDeploymentContributors = "JaltaBex.HotfixScriptContributor"
            };
        }

        /// <summary>
        /// Opciones de despliegue del dacpac personalizado
        /// </summary>
        private DacDeployOptions GetExternalDacDeployOptions()
        {
            // Returns a new instance from GetDacDeployOptions, so both comparisons use identical
            // settings and no instance is shared between them.
            return GetDacDeployOptions();
        }

        #endregion
    }
}
