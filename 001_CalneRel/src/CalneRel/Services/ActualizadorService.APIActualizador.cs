/*
 * Runs an update of the database through a second copy of this same executable, started as a child
 * process. DoUpdateAPIActualizador finds the newest Ahora_Actualizaciones record for the target
 * version and checks that the record is ready. APIDeploy then extracts the API zip from the local
 * NuGet package cache and writes a merged appsettings.json with a free port. APIRun starts the
 * child and waits until it answers, and APICall asks it to run the update. The fields apiProcess
 * and apiURL carry the child between these steps, and UpdateLog appends timestamped lines to the
 * record's Mensaje column. CheckPrepareState and CheckUpdateState work under locks: they cancel
 * tasks that have run past the configured minutes, and they mark the record as cancelling when no
 * task is running.
 */
using ApiObjects;
using ApiUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NuGet.Common;
using NuGet.Frameworks;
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
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalneRel.Services
{
    public partial class ActualizadorService 
    {        
        private void DoUpdateAPIActualizador(NuGetVersion v, int IdDocSesion, string IdAplicacion, ActualizadorUpdateParams data)
        {
            // Stays 0 until the record is found, so a failed lookup reaches the catch block with
            // 0, and the log line and error state are written against IdActualizacion 0.
            int idActualizacion = 0;

            Connection cnUpdateTask = new Connection(_dbOptions);
            try
            {               
                object idActualizacionO = cnUpdateTask.GetValue($"SELECT TOP 1 IdActualizacion FROM Ahora_Actualizaciones WHERE VersionDestino = '{v.Major}.{v.Minor}.{v.Patch}.{v.Revision}' ORDER BY IdActualizacion DESC");
                // A null result means no row was found, and DBNull means a row whose column is
                // null; both are treated as a missing record.
                if (idActualizacionO == null || idActualizacionO.Equals(DBNull.Value))
                {
                    throw new Exception("No se encontró registro de actualización");
                }

                idActualizacion = (int)idActualizacionO;
                // The unboxing cast expects IdEstado to hold a non-null int. Any other value
                // throws and ends up in the catch block, which marks the record FinalizadoError.
                UpdateRecordState state = (UpdateRecordState)(int)cnUpdateTask.GetValue($"SELECT IdEstado FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
                if (state != UpdateRecordState.ListoParaActualizar)
                {
                    throw new Exception($"(DoUpdateAPIActualizador) Estado {state} no válido para el registro de actualización {idActualizacion}");
                }

                // APIDeploy either reuses a running child or extracts a new one, and it leaves the
                // child's URL in this.apiURL for the checks and calls below.
                APIDeploy(v, idActualizacion);
                if (string.IsNullOrEmpty(this.apiURL))
                {
                    throw new Exception("No se ha podido obtener una URL válida para la API Actualizador");
                }

                // The child is started here, and control does not pass to the update request until
                // the child answers APIAlive or the retries run out.
                APIRun(idActualizacion, this.apiURL);

                // The update request is sent only once, and its result is not used; the loop below
                // then polls until the work is done.
                APICall(this.apiURL, idActualizacion, eOperacionesControlador.Update, IdDocSesion, IdAplicacion, data);
                while (true)
                {
                    // Sampled at the start of each pass. A null apiProcess counts as finished, so
                    // if the state is still pending when the pass ends, the exception below is
                    // raised.
                    bool apiFinalizada = this.apiProcess == null || this.apiProcess.HasExited;
                    // In SingleUser mode the state comes from the child's UpdateStatus result:
                    // Finished maps to FinalizadoCorrecto, and anything else to
                    // EjecutandoActualizacion. In the other mode the state is read from the
                    // record's IdEstado.
                    if (data.SingleUser)
                    {
                        try
                        {
                            ActualizadorUpdateStatusResult result=APICall(this.apiURL, idActualizacion, eOperacionesControlador.UpdateStatus, IdDocSesion, IdAplicacion, data);
                            state = result.Finished ? UpdateRecordState.FinalizadoCorrecto : UpdateRecordState.EjecutandoActualizacion;
                        }
                        catch (Exception e)
                        {
                            _logger.LogError($"ActualizadorService.DoUpdateAPIActualizador: Error consultando estado actualización. {e}");
                            System.Threading.Thread.Sleep(5000);
                            // After a failed status query and a five second pause, an exited child
                            // breaks the loop and control goes to the normal cleanup. A child that
                            // is still running rethrows the error, and the outer catch then marks
                            // the record FinalizadoError.
                            if ((this.apiProcess != null) && (this.apiProcess.HasExited))
                                break;
                            throw;
                        }
                    }
                    else
                    {
                        state = (UpdateRecordState)(int)cnUpdateTask.GetValue($"SELECT IdEstado FROM Ahora_Actualizaciones WHERE IdActualizacion = {idActualizacion}");
                    }
                    
                    // Any state other than the two pending ones ends the polling, and the method
                    // then returns without looking at which final state was reached.
                    if (state!=UpdateRecordState.ListoParaActualizar && state != UpdateRecordState.EjecutandoActualizacion)
                        break;
                    // This runs after the state check, so a child that exits just after setting a
                    // final state does not raise this error.
                    if (apiFinalizada)
                        throw new Exception("La API Actualizador finalizó sin terminar la actualización");
                    
                    
                    // Polling interval between state checks; there is no overall time limit inside
                    // this loop.
                    System.Threading.Thread.Sleep(5000);
                }

                if (this.apiProcess != null && !this.apiProcess.HasExited)
                {
                    _logger.LogInformation("ActualizadorService.DoUpdateAPIActualizador: actualización finalizada, proceso a cerrar encontrado");
                    // Kill(true) also ends the child's process tree, and WaitForExit makes sure
                    // the process has gone before its folder is deleted below.
                    this.apiProcess.Kill(true);
                    this.apiProcess.WaitForExit();
                    this.apiProcess = null;
                    
                    _logger.LogInformation("ActualizadorService.DoUpdateAPIActualizador: actualización finalizada, proceso cerrado.");
                }
                //eliminar carpeta api y APIActualizadorRuta
                ApiUtilities.Util.DeleteFolder(this.APIActualizadorRuta);
                return;
            }
            catch (Exception e)
            {
                // Logs the error, appends it to the record's Mensaje and sets FinalizadoError,
                // then rethrows it to the caller.
                _logger.LogError("ActualizadorService.DoUpdateAPIActualizador:" + e.ToString());
                UpdateLog("Error ejecutando actualización:" + e.ToString(), idActualizacion);
                cnUpdateTask.ExecuteSql($"UPDATE Ahora_Actualizaciones SET IdEstado = {(int)UpdateRecordState.FinalizadoError} WHERE IdActualizacion = {idActualizacion}");

                throw e;
            }
            finally
            {               
                // On the success path apiProcess has already been set to null, so this block only
                // acts when an exception left the child running. It also clears apiURL, so the
                // next APIDeploy call cannot reuse the child.
                if (this.apiProcess != null && !this.apiProcess.HasExited)
                {
                    _logger.LogInformation("ActualizadorService.DoUpdateAPIActualizadorFinally: actualización finalizada, proceso a cerrar encontrado");
                    this.apiURL = "";
                    this.apiProcess.Kill(true);
                    this.apiProcess.WaitForExit();
                    this.apiProcess = null;
                    _logger.LogInformation("ActualizadorService.DoUpdateAPIActualizadorFinally: preparación finalizada, proceso cerrado.");
                }
            }
        }

        /// <summary>
        /// Añade línea al log del registro de actualización
        /// </summary>
        /// <param name="message"></param>
        /// <param name="idActualizacion"></param>
        private void UpdateLog(string message, int idActualizacion, ServerConnection smoCn=null)
        {
            // Up to 10 attempts, 500 ms apart, so about five seconds in all before the message is
            // given up.
            int retries = 0;
            Exception lastException = null;
            Connection cn = new Connection(_dbOptions);
            while (retries < 10)
            {
                try
                {
                    // Actualizamos campo task.LastMessage para que se muestre en el panel de actualización del cliente
                    if (updateTask != null && updateTask.Status == System.Threading.Tasks.TaskStatus.Running)
                    {
                        updateTask.LastMessage = message;
                    }

                    // The timestamp uses the culture-dependent DateTime.Now.ToString().
                    string entry = "[" + DateTime.Now.ToString() + "]:" + message + "\r\n";
                    // Single quotes are doubled and the whole entry is wrapped as a SQL string
                    // literal, so a message such as it's becomes 'it''s' inside the statement.
                    entry = "'" + entry.Replace("'", "''") + "'";
                    var sql = $"UPDATE Ahora_Actualizaciones SET Mensaje = ISNULL(Mensaje,'') + {entry} WHERE IdActualizacion = {idActualizacion}";
                    // When an SMO ServerConnection is passed, the line is written through that
                    // connection instead of the Connection created above.
                    if (smoCn != null)
                    {
                        smoCn.ExecuteNonQuery(sql);
                    } else
                    {
                        cn.ExecuteSql(sql);
                    }
                    return;
                }
                catch (Exception e)
                {
                    lastException = e;
                    retries++;
                    System.Threading.Thread.Sleep(500);
                }
            }

            // After ten failed attempts the error is only logged; nothing is thrown, so callers
            // carry on without the log line.
            if (lastException != null)
            {
                _logger.LogError("ActualizadorService.UpdateLog:" + lastException.ToString());
            }
            else
            {
                _logger.LogInformation("ActualizadorService.UpdateLog:" + message);
            }
        }

        /// <summary>
        /// Indica si se debe desplegar y arrancar API Actualizador
        /// </summary>
        /// <returns></returns>
        private bool IsAPIActualizador()
        {
            // An IConfiguration key that is missing gives null, and Convert.ToBoolean turns null
            // into false; any text other than true or false throws a FormatException.
            return Convert.ToBoolean(_iconfiguration["Actualizador:APIActualizador"]);
        }

        private bool IsAPIDebug()
        {
            return Convert.ToBoolean(_iconfiguration["Actualizador:APIDebug"]);
        }

        /// <summary>
        /// Comprueba el estado de la tarea de preparación. Si lleva demasiado tiempo en ejecución se cancela.
        /// Si la tarea no está en ejecución se cancela la preparación y se inicia un nuevo ciclo de preparación.
        /// </summary>
        /// <param name="v"></param>
        /// <param name="IdDocSesion"></param>
        /// <param name="IdAplicacion"></param>
        /// <param name="Operacion"></param>
        private void CheckPrepareState(NuGetVersion v, int IdDocSesion, string IdAplicacion, eOperacionesControlador Operacion)
        {
            try
            {
                // The lock makes concurrent checks see prepareTask and the record in one
                // consistent step, and it also covers the restart of preparation below.
                lock (lockPrepareTask)
                {                
                    if (prepareTask != null && prepareTask.Status == System.Threading.Tasks.TaskStatus.Running)
                    {
                        // En caso de que la operación de preparación lleve mucho tiempo (por ejemplo por fallo en el endpoint) cancelamos
                        int autoCancel = int.Parse(_iconfiguration["Actualizador:AutoCancelPrepareTaskMinutes"]);
                        // int.Parse throws when the setting is missing. For example, with a
                        // setting of 30, a task started 31 minutes ago is cancelled. Cancel only
                        // signals the token, and the method returns without waiting for the task.
                        if ((DateTime.Now - prepareTask.StartDateTime).TotalMinutes > autoCancel)
                        {
                            this.prepareTaskCancellationTokenSource.Cancel();
                        }
                        return;
                    }

                    Connection cn = new Connection(_dbOptions);
                    object idActualizacionO = cn.GetValue($"SELECT TOP 1 IdActualizacion FROM Ahora_Actualizaciones WHERE VersionDestino = '{v.Major}.{v.Minor}.{v.Patch}.{v.Revision}' ORDER BY IdActualizacion DESC");
                    if (idActualizacionO == null || idActualizacionO.Equals(DBNull.Value))
                    {
                        // With no record for this version there is nothing to cancel or restart.
                        return;
                    }
                    int idActualizacion = (int)idActualizacionO;

                    // Si llegamos aquí es que la preparación ha finalizado o no se pudo comprobar su estado. Cancelamos y reiniciamos.                    
                    UpdateLog("Tarea de preparación no existente o finalizada. Preparación cancelada.", idActualizacion);
                    // The record is marked CancelandoPreparacion before CreateUpdateRecord runs,
                    // and a new preparation with the same parameters starts only when that call
                    // returns true.
                    cn.ExecuteSql($"UPDATE Ahora_Actualizaciones SET IdEstado = {(int)ActualizadorPrepareState.CancelandoPreparacion} WHERE IdActualizacion = {idActualizacion}");

                    if (CreateUpdateRecord(v))
                    {
                        BeginPrepareUpdate(v, IdDocSesion, IdAplicacion,Operacion);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError("ActualizadorService.CheckPrepareState:" + e.ToString());
                // Logged here and then rethrown, so the caller still sees the failure.
                throw e;
            }
        }

        /// <summary>
        /// Comprueba el estado de la tarea de actualización. Si lleva demasiado tiempo en ejecución se cancela.
        /// Si la tarea no está en ejecución se cancela el registro de actualización.
        /// </summary>
        /// <param name="v"></param>
        private void CheckUpdateState(NuGetVersion v)
        {
            try
            {
                // Works like CheckPrepareState, but on lockUpdateTask and with
                // AutoCancelUpdateTaskMinutes. When no update task is running it only logs and
                // marks the record; it creates no record and starts nothing.
                lock (lockUpdateTask)
                {
                    // Si updateTask está corriendo, nada que hacer, seguiremos esperando
                    if (updateTask != null && updateTask.Status == System.Threading.Tasks.TaskStatus.Running)
                    {
                        // En caso de que la operación de actualización lleve mucho tiempo (por ejemplo por fallo en el endpoint) cancelamos
                        int autoCancel = int.Parse(_iconfiguration["Actualizador:AutoCancelUpdateTaskMinutes"]);
                        // int.Parse throws when the setting is missing. For example, with a
                        // setting of 60, an update task started 61 minutes ago has its token
                        // cancelled.
                        if ((DateTime.Now - updateTask.StartDateTime).TotalMinutes > autoCancel)
                        {
                            this.updateTaskCancellationTokenSource.Cancel();
                        }
                        return;
                    }
                    
                    Connection cn = new Connection(_dbOptions);
                    object idActualizacionO = cn.GetValue($"SELECT TOP 1 IdActualizacion FROM Ahora_Actualizaciones WHERE VersionDestino = '{v.Major}.{v.Minor}.{v.Patch}.{v.Revision}' ORDER BY IdActualizacion DESC");
                    if (idActualizacionO == null || idActualizacionO.Equals(DBNull.Value))
                    {
                        return;
                    }
                    int idActualizacion = (int)idActualizacionO;

                    UpdateLog("Tarea de preparación no existente o finalizada. Preparación cancelada.", idActualizacion);
                    // Uses the preparation enum value CancelandoPreparacion for IdEstado, which is
                    // the same value CheckPrepareState writes.
                    cn.ExecuteSql($"UPDATE Ahora_Actualizaciones SET IdEstado = {(int)ActualizadorPrepareState.CancelandoPreparacion} WHERE IdActualizacion = {idActualizacion}");

                }
            }
            catch (Exception e)
            {
                _logger.LogError("ActualizadorService.BeginPrepareUpdate:" + e.ToString());
                throw e;
            }
        }
        
        /// <summary>
        /// Extráe el zip con la API actualizador de la carpeta api y prepara el json de configuración
        /// </summary>
        /// <param name="v"></param>
        /// <param name="idActualizacion"></param>
        private void APIDeploy(NuGetVersion v, int idActualizacion)
        {

            try
            {
                // A child that still responds and has a URL is reused, and no files or settings
                // are touched. Otherwise the API is extracted and configured again from scratch.
                if (this.apiProcess != null && this.apiProcess.Responding && !string.IsNullOrEmpty(this.apiURL))
                {
                    _logger.LogInformation($"ActualizadorService.APIDeploy: API Actualizador encontrada {this.apiProcess.Id}, se reutiliza.");
                    return;
                }
                    _logger.LogInformation("ActualizadorService.APIDeploy: buscando nuget de la API");
                //Buscar versión del nuget de la API y obtener la ruta a la carpeta del nuget
                string packagePath=null;
                // Every lookup error is wrapped into one exception whose message holds the full
                // inner ToString(), and the outer catch logs that message and writes it to the
                // record.
                try
                {
                    Connection cn = new Connection(_dbOptions);
                    var cache = new SourceCacheContext();
                    var repository = ActualizadorHelper.GetLocalPackageRepo();
                    var availablePackages = new HashSet<SourcePackageDependencyInfo>(PackageIdentityComparer.Default);
                    // The package name comes from the database through ActualizadorHelper, and
                    // together with the target version it names the main package.
                    string packageName = ActualizadorHelper.GetPackageName(cn);
                    PackageIdentity packageIdentity = new PackageIdentity(packageName, v);

                    // Fills availablePackages with the dependency graph of the main package,
                    // resolved from the local repository.
                    ActualizadorHelper.GetPackageDependencies(packageIdentity, NuGetFramework.AnyFramework, cache, NullLogger.Instance, repository, availablePackages);

                    // Takes the first dependency whose Id ends in ".API", ignoring case. When none
                    // exists, packagePath is still null when this block ends.
                    var dependency = availablePackages.Where(p => p.Id.EndsWith(".API", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (dependency!=null)
                    {
                        PackageIdentity apiPackageIdentity = new PackageIdentity(dependency.Id, dependency.Version);
                        var resource = repository.GetResource<PackageMetadataResource>();
                        // .Result blocks this thread until the metadata query finishes.
                        IPackageSearchMetadata packageInfo = resource.GetMetadataAsync(apiPackageIdentity, cache, NullLogger.Instance, CancellationToken.None).Result;

                        if (packageInfo == null)
                        {
                            throw new Exception("No se encontró el paquete " + apiPackageIdentity.ToString() + " en la caché local de paquetes");                            
                        }

                        // The cast expects the metadata to come from a local repository. The zip
                        // sits next to the .nupkg, so a package at X\pkg\1.0.0\pkg.1.0.0.nupkg
                        // gives X\pkg\1.0.0\content\api\Ahora_API.zip.
                        string nupackage = ((LocalPackageSearchMetadata)packageInfo).PackagePath;
                        var folderApi = new DirectoryInfo(nupackage).Parent.FullName;
                        var fileApi = @"content\api\Ahora_API.zip";
                        packagePath = Path.Combine(folderApi, fileApi);

                        if (!System.IO.File.Exists(packagePath))
                        {
                            throw new Exception("No se encontró la API " + packagePath);
                        }

                    }
                }
                catch (Exception e)
                {
                    throw new Exception("Error localizando api." + e.ToString());
                }

                
                _logger.LogInformation("ActualizadorService.APIDeploy: iniciando extracción de la API Actualizador.");
                UpdateLog("Iniciando extracción de la API Actualizador", idActualizacion);

                // en ejecución local de pruebas API Actualizador no debe quedar colgada
                APIKill(idActualizacion);
                // The old folder is removed first because ZipFile.ExtractToDirectory throws when a
                // file it would write already exists.
                _logger.LogInformation("ActualizadorService.APIDeploy: borrar carpeta " + this.APIActualizadorRuta + " si existe.");
                Util.DeleteFolder(this.APIActualizadorRuta);                
                _logger.LogInformation($"ActualizadorService.APIDeploy: extraer zip {packagePath} en {this.APIActualizadorRuta}.");
                ZipFile.ExtractToDirectory(packagePath, this.APIActualizadorRuta);

                _logger.LogInformation("ActualizadorService.APIDeploy: copiar directorio packages de API padre a API Actualizador");
                // Copiamos carpeta packages del padre en caso de que actualicen prerelease y algunos paquetes no estén completamente actualizados
                ApiUtilities.Util.CopyFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packages"), Path.Combine(this.APIActualizadorRuta, "packages"),  null, null, true);


                // The port returned here replaces the port of the parent's hosturl in the child
                // configuration.
                int port = ApiUtilities.Util.GetAvailablePort(8080);
                _logger.LogInformation("ActualizadorService.APIDeploy: modificando configuración de la API Actualizador");
                UpdateLog("Modificando configuración de la API Actualizador", idActualizacion);
                //Recogemos el appsettings.json del padre y recogemos la configuración de la BD
                // fusionamos este JSON con el de la API actualizador. Modificamos el puerto que hemos localizado debe 
                // estar libre
                string parentConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
                // The parent's configuration is read from this process's base directory, and it
                // supplies the database settings and hosturl.
                JObject parentJsonObj = (JObject)JsonConvert.DeserializeObject(System.IO.File.ReadAllText(parentConfigPath));

                //Recogemos el appsettings.json API actualizador
                string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "APIActualizador", "appsettings.json");
                // This is the same APIActualizador folder under the base directory from which
                // APIRun later starts CalneRel.exe.
                JObject apiActualizadorJson = (JObject)JsonConvert.DeserializeObject(System.IO.File.ReadAllText(configPath));

                //Hacemos merge con los campos de appsettings.json padre
                apiActualizadorJson.Merge(parentJsonObj, new JsonMergeSettings
                {
                    MergeArrayHandling = MergeArrayHandling.Union
                });

                // Modificamos el puerto para la hosturl
                UriBuilder destination = new UriBuilder(parentJsonObj["hosturl"].ToString());
                destination.Port = port;                    
                apiActualizadorJson["hosturl"] = destination.ToString();
               
                // Activamos información para que API actualizador aparezca en Swagger y obtenga el esquema de seguridad
                apiActualizadorJson["Actualizador"]["APIActualizador"] = true;
                         
                // Writing the file back replaces the child's extracted appsettings.json with the
                // merged and edited settings.
                string output = Newtonsoft.Json.JsonConvert.SerializeObject(apiActualizadorJson, Formatting.Indented);
                System.IO.File.WriteAllText(configPath, output);

                // apiURL is set only after the configuration has been written, so an earlier
                // failure leaves it empty through the catch block.
                apiURL = destination.ToString();

            }
            catch (Exception e)
            {
                // Clearing apiURL stops a later APIDeploy from treating a half-deployed child as
                // reusable.
                apiURL = "";
                _logger.LogError("ActualizadorService.APIDeploy:" + e.Message);
                UpdateLog($"Error desplegando API Actualizador: {e.Message}", idActualizacion);
                throw e;
            }
        }

        /// <summary>
        /// Intenta matar el proceso de API Actualizador (en caso de que no se haya cerrado adecuadamente)
        /// </summary>
        /// <param name="idActualizacion"></param>
        private void APIKill(int idActualizacion)
        {
            try
            {
                // The match uses the name of the parent folder of APIActualizadorRuta, not the
                // name of that folder itself. With a path of C:\App\APIActualizador the name is
                // "App", so it is compared as a substring of each executable path.
                DirectoryInfo folder = Directory.GetParent(this.APIActualizadorRuta);
                string procName = Process.GetCurrentProcess().ProcessName;
                // Only processes with the same name as this one are candidates. This process is
                // excluded by PID below.
                var processes = Process.GetProcesses().Where(p => p.ProcessName == procName).ToArray();
                _logger.LogInformation($"ActualizadorService.APIKill: buscando API's {procName} previas. Encontradas {processes.Length}");

                // One try covers the whole loop, so an error while reading one process's
                // MainModule stops the checks of the remaining processes, and the error is only
                // logged.
                foreach (Process process in processes)
                {
                    _logger.LogInformation($"ActualizadorService.APIKill: revisando proceso con PID {process.Id} y ruta {process.MainModule.FileName}.{Environment.NewLine}Coincidencia con nombre {folder.Name} y PID diferente al actual {Process.GetCurrentProcess().Id}. ");
                    if (process.MainModule.FileName.Contains(folder.Name, StringComparison.OrdinalIgnoreCase)
                        && process.Id != Process.GetCurrentProcess().Id)
                    {
                        UpdateLog($"Deteniendo API Actualizador previa {procName} con ruta {folder.Name}", idActualizacion);
                        // Kill(true) ends the whole tree of the old child, and WaitForExit holds
                        // the method until it is gone, so the folder can then be deleted.
                        process.Kill(true);
                        process.WaitForExit();
                    }
                }
                

            }
            catch (Exception e)
            {
                // Errors are only logged; deployment goes on even if old processes could not be
                // stopped.
                _logger.LogError($"ActualizadorService.APIKill: intentando detener API Actualizador existente: {e.Message}");
            }
        }

        /// <summary>
        /// Arranca la API del actualizador
        /// </summary>
        /// <param name="idActualizacion"></param>
        /// <param name="apiURL"></param>
        /// <returns></returns>
        private void APIRun(int idActualizacion, string apiURL)
        {
            try
            {             

                // The child is the same executable, CalneRel.exe, run from the APIActualizador
                // folder, with that folder as its working directory.
                string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "APIActualizador", "CalneRel.exe");
                UpdateLog("Arrancando API Actualizador", idActualizacion);
                // The child is started with --console and this process's PID as arguments.
                string arguments = $" --console {Process.GetCurrentProcess().Id.ToString()}";
                apiProcess = new Process();
                apiProcess.StartInfo.FileName = filePath;
                apiProcess.StartInfo.Arguments = arguments;
                apiProcess.StartInfo.UseShellExecute = false;
                apiProcess.StartInfo.CreateNoWindow = true;
                apiProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(filePath);
                // Both streams are redirected and read asynchronously through the events below.
                // Each non-empty output line is logged, and each error line is also appended to
                // the record.
                apiProcess.StartInfo.RedirectStandardOutput = true;
                apiProcess.StartInfo.RedirectStandardError = true;
                apiProcess.StartInfo.StandardOutputEncoding = Encoding.GetEncoding(850);
                apiProcess.OutputDataReceived += (s, args) =>                 
                {
                    if (!string.IsNullOrEmpty(args.Data))
                        _logger.LogInformation("ActualizadorService.APIRun:" + args.Data);
                };
                apiProcess.ErrorDataReceived += (s, args) => 
                { 
                    if (!string.IsNullOrEmpty(args.Data))
                    {
                        _logger.LogError("ActualizadorService.APIRun:" + args.Data);
                        UpdateLog($"Error arrancando API Actualizador: {args.Data}.", idActualizacion);
                    }
                };
                
                // The read calls must follow Start, because asynchronous reading of the redirected
                // streams cannot begin before the process exists.
                apiProcess.Start();
                apiProcess.BeginOutputReadLine();
                apiProcess.BeginErrorReadLine();

                //Esperar que la API arranque y podamos conectar.
                int retries = 0;
                // Up to 11 checks, with retries running from 0 to 10, and a five second pause
                // between them, so about 50 seconds before giving up.
                while (true)
                {
                    // Only an exit with a non-zero code fails at once. A child that exits with
                    // code 0 is no longer listed, so the loop keeps going until the retry limit.
                    if (this.apiProcess != null && this.apiProcess.HasExited && this.apiProcess.ExitCode != 0)
                    {
                        throw new Exception("Error arrancando API Actualizador.");
                    }
                    // A ready child must be listed among running processes, must be Responding,
                    // and must answer APIAlive at apiURL; the checks run in that order.
                    if (Process.GetProcesses().Where(p => p.Id == apiProcess.Id).Count() == 1)
                        if (apiProcess.Responding)
                            if (APIAlive(apiURL))
                            {
                                UpdateLog($"API Actualizador con PID {apiProcess.Id} arrancada ({retries})", idActualizacion);
                                break;
                            }
                    if (retries >= 10)
                    {
                        throw new Exception("Error arrancando API Actualizador. Número máximo de reintentos alcanzado.");
                    }
                    retries++;
                    System.Threading.Thread.Sleep(5000);
                }
                 return;

            }
            catch (Exception e)
            {
                _logger.LogError("ActualizadorService.APIRun:" + e.Message);
                UpdateLog($"Error arrancando API Actualizador: {e.Message}", idActualizacion);
                // A child that started but never became ready is killed together with its tree. A
                // failure to kill it is only written to the record, and then the original error is
                // rethrown.
                if (this.apiProcess != null && !this.apiProcess.HasExited)
                {
                    try
                    {
                        this.apiProcess.Kill(true);
                        this.apiProcess.WaitForExit();
                        this.apiProcess = null;
                    }
                    catch
                    {
                        UpdateLog("Error intentando matar el proceso de API Actualizador tras arrancar con errores:" + e.ToString(), idActualizacion);
                    }
                }
                
                throw e;
            }
        }
    }
}
