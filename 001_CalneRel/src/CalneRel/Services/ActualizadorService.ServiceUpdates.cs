/*
 * Handles the Windows-service side of an update run. It checks an HTTP alive endpoint, creates or
 * deletes a service through sc.exe, and replaces the files of three installed programs: the main
 * API, eFactura and AHORA Servicio. Each replace path follows the same order: stop the service,
 * wait until its process is gone, copy new files while skipping listed configuration files, merge
 * configuration, and start the service again, logging every step through UpdateLog under the given
 * idActualizacion. eFactura and Servicio take their files from a ZIP found inside a dependency of
 * the package in the local package repository. They extract it to a working folder that finally
 * deletes, and they report every failure as WarningException. A failure in APIUpdate instead marks
 * the update record as errored, tries to restart the API and ends the current process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ApiUtilities;
using System.Text.Json;
using Microsoft.Extensions.Options;
using ApiObjects;
using CalneRel.Exceptions;
using NuGet.Packaging.Core;
using NuGet.Common;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Frameworks;
using Microsoft.Extensions.Logging;

namespace CalneRel.Services
{
    public partial class ActualizadorService
    {
        /// <summary>
        /// Static, so a lock taken on any of these objects serializes across every instance of the
        /// class in the process, not just one.
        /// </summary>
        private static object lockDownloadTask = new object();
        private static object lockPrepareTask = new object();
        private static object lockUpdateTask = new object();

        /// <summary>
        /// Comprueba disponibilidad de la API.
        /// </summary>
        /// <param name="apiUrl">Url de acceso a la API.</param>
        /// <returns>True si la API responde</returns>
        private bool APIAlive(string apiUrl)
        {
            // Returns true only when a GET to apiUrl + "api/utils/alive" finishes with a 2xx
            // status; every other outcome returns false and nothing is thrown. apiUrl is joined by
            // plain concatenation, so it must end with '/', otherwise "api/utils/alive" is glued
            // onto its last path segment.
            try
            {
                using (HttpClientHandler httpClientHandler = new HttpClientHandler())
                {
                    // Manual means the handler does not pick a client certificate on its own; none
                    // is added here, so the request goes without one.
                    httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                    //Obligar a usar TLS 1.0, 1.1, 1.2
                    httpClientHandler.SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;

                    using (HttpClient httpClient = new HttpClient(httpClientHandler))
                    {
                        //Comprobar alive
                        using (Task<HttpResponseMessage> tskHttpResponse = httpClient.GetAsync(apiUrl + "api/utils/alive"))
                        {
                            // Blocks the calling thread until the request ends. A connection or
                            // TLS failure surfaces here as an AggregateException, which the outer
                            // catch turns into false.
                            Task.WaitAll(tskHttpResponse);

                            try
                            {
                                // EnsureSuccessStatusCode throws HttpRequestException for any
                                // non-2xx status, so a 404 or 500 from the alive endpoint gives
                                // false, not an error.
                                tskHttpResponse.Result.EnsureSuccessStatusCode();
                                return true;
                            }
                            catch (System.Net.Http.HttpRequestException ex)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Instalar la API actualizador como servicio.
        /// </summary>
        /// <param name="apiName">Nombre del servicio.</param>
        /// <param name="apiPath">Ruta del ensamblado que instala el servicio.</param>
        /// <exception cref="Exception">No ha sido posible instalar la API como servicio.</exception>
        private void APIInstall(int idActualizacion, string apiName, string apiPath)
        {
            //Comprobar que no exista el servicio
            if (Util.ServiceExists(apiName, Dns.GetHostName()))
                return;

            //instalar servicio
            APIServiceControl(idActualizacion, apiName, apiPath, "create");

            //Arrancar  Service
            Util.ServiceStart(apiName);
        }
        /// <summary>
        /// Desinstalar la API actualizador como servicio.
        /// </summary>
        /// <param name="apiName">Nombre del servicio.</param>
        /// <param name="apiPath">Ruta del ensamblado que instala el servicio.</param>
        /// <exception cref="Exception">No ha sido posible desinstalar la API como servicio.</exception>
        private void APIUninstall(int idActualizacion, string apiName, string apiPath)
        {
            //Comprobar que exista el servicio
            if (Util.ServiceExists(apiName, Dns.GetHostName()))
            {
                // The service is stopped before sc delete runs. When the service is not found, the
                // stop and delete are skipped but the folder below is still removed.
                Util.ServiceStop(apiName);

                //desinstalar servicio
                APIServiceControl(idActualizacion, apiName, apiPath, "delete");
            }

            //Eliminar archivos APIActualizador
            string filesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "APIActualizador");
            // Deletes the APIActualizador folder under this process's base directory, whether or
            // not the service existed.
            Util.DeleteFolder(filesPath);
        }
        /// <summary>
        /// Instalar o desinstalar la API actualizador como servicio.
        /// </summary>
        /// <param name="serviceName">Nombre del servicio.</param>
        /// <param name="servicePath">Ruta del ensamblado que instala el servicio.</param>
        /// <param name="command">Comando de instalación/desinstalación: ('create', 'delete').</param>
        /// <exception cref="Exception">No ha sido posible instalar la API como servicio.</exception>
        private void APIServiceControl(int idActualizacion, string serviceName, string servicePath, string command)
        {
            // The work runs on a pool thread, but GetAwaiter().GetResult() blocks until it
            // finishes, so the method behaves synchronously and an exception thrown inside reaches
            // the caller without an AggregateException wrapper.
            Task.Run(() =>
            {
                // Logged for both create and delete before sc.exe is started.
                UpdateLog("Desplegando API Actualizador", idActualizacion);

                //instalar servicio API
                apiProcess = new Process();
                try
                {
                    // The arguments build "create <name> binPath= <path> start= auto" for create,
                    // or just "delete <name>" for delete. sc.exe expects the value after
                    // "binPath=" and "start=" as a separate token, which is why each option and
                    // its value are added as two list entries.
                    apiProcess.StartInfo.FileName = "sc.exe";
                    apiProcess.StartInfo.ArgumentList.Add(command);
                    apiProcess.StartInfo.ArgumentList.Add(serviceName);
                    if (command == "create")
                    {
                        apiProcess.StartInfo.ArgumentList.Add("binPath=");
                        apiProcess.StartInfo.ArgumentList.Add(servicePath);
                        apiProcess.StartInfo.ArgumentList.Add("start=");
                        apiProcess.StartInfo.ArgumentList.Add("auto");
                    }
                    apiProcess.StartInfo.UseShellExecute = false;
                    apiProcess.StartInfo.CreateNoWindow = true;
                    apiProcess.StartInfo.RedirectStandardOutput = true;
                    apiProcess.StartInfo.RedirectStandardError = true;
                    // Only standard output is decoded with code page 850; standard error keeps the
                    // default encoding. On .NET Core this code page is available only when the
                    // code-pages encoding provider has been registered, otherwise GetEncoding
                    // throws and the catch below logs it.
                    apiProcess.StartInfo.StandardOutputEncoding = System.Text.Encoding.GetEncoding(850);
                    // Lines arrive on a background thread while sc.exe runs. Empty lines, and the
                    // null sent when the stream closes, are skipped so they are neither logged nor
                    // written to the update log.
                    apiProcess.OutputDataReceived += (s, args) =>
                                {
                                    if (!String.IsNullOrEmpty(args.Data))
                                    {

                                        _logger.LogInformation("ActualizadorService.ServiceControl:" + args.Data);
                                        UpdateLog($"{ (command=="create" ? "Instalando":"Desinstalando")} API Actualizador: {args.Data}.", idActualizacion);
                                    }
                                };

                    // Error-stream lines are logged as errors but do not fail the operation by
                    // themselves; only the exit code checked below decides that.
                    apiProcess.ErrorDataReceived += (s, args) =>
                                 {
                                     if (!String.IsNullOrEmpty(args.Data))
                                     {
                                         _logger.LogError("ActualizadorService.ServiceControl:" + args.Data);
                                         UpdateLog($"Error { (command == "create" ? "instalando" : "desinstalando") } API Actualizador: {args.Data}.", idActualizacion);
                                     }
                                 };

                    // Both handlers are attached before Start so no early output is missed.
                    // BeginOutputReadLine and BeginErrorReadLine must come after Start and require
                    // the redirect flags set above.
                    apiProcess.Start();
                    apiProcess.BeginOutputReadLine();
                    apiProcess.BeginErrorReadLine();
                    // Polls every 250 ms until sc.exe exits. There is no time limit, so a hung
                    // sc.exe keeps the caller blocked.
                    while (!apiProcess.HasExited)
                    {
                        Thread.Sleep(250);                        
                    }
                    
                    // Any non-zero exit code becomes an exception. The operation text covers
                    // create, delete and stop, and is empty for any other command.
                    if(apiProcess.ExitCode!=0)
                    {
                        string operation = command == "create" ? "instalando" : command == "delete" ? "desinstalando" : command == "stop"?"parando" : "";
                        throw new Exception($"Error {operation} API Actualizador.");
                    }

                    // Reached only on exit code 0.
                    UpdateLog($"API Actualizador { (command == "create" ? "instalada" : "desinstalada") }", idActualizacion);
                }
                catch (Exception ex)
                {
                    _logger.LogError("ActualizadorService.ServiceControl:" + ex.Message);
                    UpdateLog($"Error { (command == "create" ? "instalando" : "desinstalando")} API Actualizador: {ex.Message}", idActualizacion);
                    // After logging, the exception leaves the task and reaches the caller of
                    // APIServiceControl through GetResult.
                    throw ex;
                }
                finally
                {
                    // apiProcess is a field assigned anew on every call and disposed here, so
                    // after the method returns it refers to a disposed Process.
                    apiProcess?.Dispose();
                }
            }).GetAwaiter().GetResult();
            
        }

        /// <summary>
        /// Replaces the installed main API with the files of this process's base directory.
        /// parentInfo is the folder two levels above APIActualizadorRuta, and its name forms the
        /// service name; for example, a folder named Prod gives "AHORA API Prod". The steps are:
        /// stop the service, wait for its process to end, copy files, merge appsettings, start
        /// again.
        /// </summary>
        private void APIUpdate(int idActualizacion)
        {
            // The connection is used only in the catch block, to mark the update record as failed.
            Connection db = new Connection(_dbOptions);

            DirectoryInfo parentInfo = Directory.GetParent(Directory.GetParent(APIActualizadorRuta).FullName);
            string apiName = $"AHORA API {parentInfo.Name}";

            try {

                UpdateLog($"Actualizando API",idActualizacion);

                //Detener servicio
                UpdateLog($"Parando API {apiName} en {Dns.GetHostName()}", idActualizacion);
                // Unlike eFactura and Servicio, a missing API service is a hard error that goes to
                // the catch below.
                if (Util.ServiceExists(apiName, Dns.GetHostName()))
                {
                    Util.ServiceStop(apiName);
                }
                else
                {
                    throw new Exception($"Servicio {apiName} no encontrado en {Dns.GetHostName()}");
                }

                //Bloquear hasta que se termine la api
                string procName = Process.GetCurrentProcess().ProcessName;
                while (true)
                { 
                    // Re-lists the processes on every pass. The loop ends only when no other
                    // process with that name has a main-module path containing parentInfo.Name.
                    Process[] processes = Process.GetProcesses().Where(p => p.ProcessName == procName).ToArray();

                    //Filtrar a los procesos de mi servicio a través de la ruta del ejecutable en la que está trabajando
                    bool pExist = false;

                        // Written once per pass, so while the API is shutting down a line appears
                        // about every second.
                        UpdateLog($"Esperando finalización de proceso {procName} con ruta {parentInfo.Name} sobre {processes.Count()} procesos encontrados.", idActualizacion);

                    foreach (Process p in processes)
                    {
                        try
                        {
                            // A case-insensitive substring test on the folder name, so any path
                            // containing that name counts. The current process is excluded by Id
                            // so the loop never waits on itself. Reading MainModule can throw for
                            // processes this one cannot inspect or that have exited; those are
                            // logged and treated as non-matching.
                            if (p.MainModule.FileName.Contains(parentInfo.Name, StringComparison.OrdinalIgnoreCase) && p.Id != Process.GetCurrentProcess().Id)
                                pExist = true;
                        }
                        catch
                        {
                            UpdateLog($"No ha sido posible leer el proceso {p.ProcessName} con id {p.Id}",idActualizacion);
                        }                        
                    }

                        //Salir cuando no exista el proceso
                        if (!pExist)
                        break;

                    // One-second pause between checks; there is no limit on the number of passes.
                    Thread.Sleep(1000);
                }

               
                UpdateLog($"Actualizando ficheros de API {apiName}", idActualizacion);
                // Copies from this process's base directory into the installed API folder,
                // skipping the packages, APIActualizador and Logs folders and the appsettings.json
                // file, which is merged below instead of overwritten.
                var exceptionFolders = new List<string>() { "packages", "APIActualizador", "Logs" };
                var exceptionFiles = new List<string>() { "appsettings.json" };
                Util.CopyFolder(AppDomain.CurrentDomain.BaseDirectory, parentInfo.FullName,exceptionFolders,exceptionFiles,true);

                //Copiar y actualizar archivo appsettings.json
                UpdateLog($"Modificando configuración de API {apiName}", idActualizacion);
                // sourceFile is the installed API's appsettings.json and destinyFile is the new
                // one beside this process, despite the names.
                string sourceFile=Path.Combine(parentInfo.FullName, "appsettings.json");
                JObject sourceContent = (JObject)JsonConvert.DeserializeObject(File.ReadAllText(sourceFile));
                string destinyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
                JObject destinyContent = (JObject)JsonConvert.DeserializeObject(File.ReadAllText(destinyFile));
                // Merges the installed settings into the new ones. A value present in both takes
                // the installed value, keys only in the new file are kept, and arrays are unioned.
                // For example, installed "Level": "Information" over new "Level": "Warning" leaves
                // "Information", and arrays [a,b] and [b,c] give [a,b,c].
                destinyContent.Merge(sourceContent, new JsonMergeSettings() { MergeArrayHandling = MergeArrayHandling.Union });

                //Eliminar APIActualizador
                if(destinyContent["Actualizador"]["APIActualizador"]!=null)
                {
                    // The Actualizador section must exist for the check above, otherwise indexing
                    // null throws and the catch path runs. When the APIActualizador entry is
                    // present, it is removed before saving.
                    JObject actualizador = (JObject)destinyContent["Actualizador"];
                    actualizador.Property("APIActualizador").Remove();                    
                }

                //Salvar cambios en appsettings.json                
                var jsonstr = JsonConvert.SerializeObject(destinyContent, Newtonsoft.Json.Formatting.Indented);
                // The merged result overwrites the installed API's appsettings.json, not the file
                // in this process's folder.
                File.WriteAllText(sourceFile, jsonstr);

                //Arrancar servicio
                UpdateLog($"Arrancando API {apiName}", idActualizacion);
                // The service is started only if it is still registered.
                if (Util.ServiceExists(apiName, Dns.GetHostName()))
                {
                    Util.ServiceStart(apiName);
                }

                // Logged only when every step above succeeded.
                UpdateLog($"API actualizada correctamente.", idActualizacion);
            }
            catch(Exception ex)
            {
                // The full exception text, including the stack, goes to both the logger and the
                // update log.
                _logger.LogError("ActualizadorService.APIUpdate:" + ex.ToString());
                UpdateLog("Error actualizando la API:" + ex.ToString(), idActualizacion);
                // Sets the record's state to ErrorEjecutandoActualizacion. Both interpolated
                // values are integers.
                db.ExecuteSql($"UPDATE Ahora_Actualizaciones SET IdEstado = {(int)UpdateRecordState.ErrorEjecutandoActualizacion} WHERE IdActualizacion = {idActualizacion}");

                //Intentar rearrancar api principal
                try
                {
                    // Tries to bring the stopped API back before giving up.
                    UpdateLog("Reiniciando la API", idActualizacion);
                    // Starts the installed API service again.
                    Util.ServiceStart(apiName);
                    // Kill ends this process, so the throw below runs only when the start or the
                    // kill itself fails.
                    Process.GetCurrentProcess().Kill();
                }
                catch
                {
                    // Logs the original update error, not the exception raised by the restart
                    // attempt.
                    UpdateLog("Error intentando reiniciar la API:" + ex.ToString(), idActualizacion);
                }

                // Reached only when the restart block failed.
                throw ex;
            }

        }

        /// <summary>
        /// Replaces the files of the eFactura service with those from the version v package. It
        /// runs only when the HABILITAR_EFACTURA setting for IdDelegacion -1 is ON. Every failure
        /// leaves this method as a WarningException, after an UpdateLog entry.
        /// </summary>
        private void EFacturaUpdate(NuGet.Versioning.NuGetVersion v, int idActualizacion)
        {
            // The connection is used to read the setting and the package name.
            Connection db = new Connection(_dbOptions);
            // Same base folder as APIUpdate; its name forms the service name, for example "AHORA
            // eFactura Prod".
            DirectoryInfo parentInfo = Directory.GetParent(Directory.GetParent(APIActualizadorRuta).FullName);
            string eFacturaName = $"AHORA eFactura {parentInfo.Name}";
            // Set once this method has stopped the service, so finally can start it again on any
            // exit path.
            bool servicioParado = false;

            // The whole flow is guarded so each error leaves as a WarningException.
            try
            {
                //Comprobar que está habilitada para la aplicación web la firma de facturas por el cliente.
                string WEBEFACTURA = db.GetValue("SELECT Valor FROM Lornevan_Configuracion WHERE Parametro='HABILITAR_EFACTURA' AND IdDelegacion=-1").ToString();
                // Any value other than ON, in any letter case, returns without stopping or
                // touching anything.
                if (WEBEFACTURA.ToUpper() != "ON")
                    return;

                //Comprobar si ya existe como servicio, en caso contrario devolver warning;
                if (!Util.ServiceExists(eFacturaName, Dns.GetHostName()))
                    throw new WarningException($"{eFacturaName} no encontrada como servicio. Reinstale manualmente con AHORA Install.",idActualizacion);

                //Recuperar propiedades del servicio;
                string servicePath = Util.ServicePath(eFacturaName);

                //Comprobar directorio existente en servidor
                if (!Directory.Exists(servicePath))
                    throw new WarningException($"Directorio de {servicePath} no encontrado o inaccesible. Reinstale manualmente con AHORA Install.", idActualizacion);

                
                // From here on the service will be stopped and its files replaced.
                UpdateLog($"Actualizando eFactura", idActualizacion);

                //Recuperar ID del proceso
                int servicePId = Util.ServiceProcessId(eFacturaName);

                //Disparar excepción si servicio está instalado pero no disponible
                if (servicePId == -1)
                    throw new WarningException($"No ha sido posible recuperar el proceso asociado al servicio. Reinstale manualmente con AHORA Install.", idActualizacion);

                // ServiceProcessId returns -1 when the process cannot be resolved (warning above),
                // 0 when no process is running (nothing to stop), and a positive id otherwise
                // (stop and wait).
                if (servicePId == 0)
                    UpdateLog("Proceso no encontrado: saltando el paso de parar el servicio.", idActualizacion);
                //Parar el servicio eFactura
                else
                {
                    // Logged before the stop is requested.
                    UpdateLog($"Parando {eFacturaName} en {Dns.GetHostName()}", idActualizacion);
                    // Stops eFactura through Util.ServiceStop, passing "Ahora_Impresion" as the
                    // second argument.
                    Util.ServiceStop(eFacturaName, "Ahora_Impresion");
                    // Stays true for the rest of the call, so finally calls ServiceStart again
                    // even after the start at the end of the try block.
                    servicioParado = true;
                    //Bloquear hasta que termine el proceso
                    bool pExist = true;
                    // Polls once a second until no process id above 0 is reported, with no time
                    // limit.
                    while (pExist)
                    {
                        // Re-reads the process id on every pass.
                        pExist = Util.ServiceProcessId(eFacturaName) > 0;
                        if (pExist)
                            Thread.Sleep(1000);
                    }
                }

                //Eliminar eFactura$Version
                Util.DeleteFolder(eFacturaRuta);

                //Recuperar el nombre de la última versión del paquete eFactura disponible. El paquete *.eFactura se ha copiado previamente al directorio de paquetes AHORA_api\packages
                string zipPath = null;
                // Lists the dependencies of the package named in the database at version v from
                // the local repository and picks the one whose id ends in ".eFactura". If none
                // matches, zipPath stays null; ExtractToDirectory then throws
                // ArgumentNullException, which the outer catch turns into a warning.
                try
                {
                    // One cache context is shared by the dependency walk and the metadata lookup
                    // below.
                    var cache = new SourceCacheContext();
                    SourceRepository repository = ActualizadorHelper.GetLocalPackageRepo();

                    // The set compares packages by identity, so the same id and version reached
                    // through several paths is kept once.
                    var availablePackages = new HashSet<SourcePackageDependencyInfo>(PackageIdentityComparer.Default);
                    string apiId = ActualizadorHelper.GetPackageName(db);
                    PackageIdentity parentPackage = new PackageIdentity(apiId, v);
                    ActualizadorHelper.GetPackageDependencies(parentPackage, NuGetFramework.AnyFramework, cache, NullLogger.Instance, repository, availablePackages);

                    // The set has no defined order, so if several dependencies end in ".eFactura"
                    // which one is taken is unspecified.
                    SourcePackageDependencyInfo dependency = availablePackages.Where(p => p.Id.EndsWith(".eFactura", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (dependency != null)
                    {
                        PackageIdentity pid = new PackageIdentity(dependency.Id, dependency.Version);
                        PackageMetadataResource resource = repository.GetResource<PackageMetadataResource>();

                        // Result blocks until the lookup ends; a failure arrives as an exception
                        // and becomes a warning in the catch below.
                        IPackageSearchMetadata metadata = resource.GetMetadataAsync(pid, cache, NullLogger.Instance, CancellationToken.None).Result;

                        if (metadata == null)
                            throw new Exception("No se encontró el paquete " + pid.ToString() + " en la caché local de paquetes");

                        // The cast holds for metadata from the local repository; any other type
                        // throws InvalidCastException, which also becomes a warning.
                        string localpath = ((LocalPackageSearchMetadata)metadata).PackagePath;
                        string packageDirectory = new DirectoryInfo(localpath).Parent.FullName;
                        string zipFile = $"content\\efactura\\AhoraEFactura.zip";
                        // The ZIP is expected at <folder holding the package
                        // file>\content\efactura\AhoraEFactura.zip.
                        zipPath = Path.Combine(packageDirectory, zipFile);


                        if (!File.Exists(zipPath))
                            throw new WarningException($"No se encontró el paquete de la eFactura. Reinstale manualmente con AHORA Install.", idActualizacion);
                    }
                }
                catch (WarningException ex)
                {
                    // Warnings pass through unchanged, so the general catch below does not wrap
                    // them a second time.
                    throw ex;
                }
                catch (Exception ex)
                {
                    // Any other lookup error becomes a warning carrying the original message.
                    throw new WarningException($"No ha sido posible obtener el paquete de la eFactura. Reinstale manualmente con AHORA Install. Error {ex.Message}", idActualizacion);
                }

                //Extraer archivos paquete eFactura
                ZipFile.ExtractToDirectory(zipPath, eFacturaRuta);

                //Actualizar ficheros
                UpdateLog($"Actualizando ficheros de eFactura {eFacturaName}", idActualizacion);
                // The two .exe.config files are listed as exceptions for the copy; they are
                // combined with XMLMerge right after, installed file first and new file second.
                var exceptionFiles = new List<string>() { "Ahora_Impresion.exe.config", "eFactura.exe.config" };
                Util.CopyFolder(eFacturaRuta, servicePath, null, exceptionFiles, true);
            
                //Combinar las configuraciones XML
                Util.XMLMerge(Path.Combine(servicePath, "Ahora_Impresion.exe.config"), Path.Combine(eFacturaRuta, "Ahora_Impresion.exe.config"));
                // Each config is merged separately.
                Util.XMLMerge(Path.Combine(servicePath, "eFactura.exe.config"), Path.Combine(eFacturaRuta, "eFactura.exe.config"));

                //Arrancar el servicio
                UpdateLog($"Arrancando eFactura {eFacturaName}", idActualizacion);
                // The service is started only if it is still registered.
                if (Util.ServiceExists(eFacturaName, Dns.GetHostName()))
                {
                    Util.ServiceStart(eFacturaName);
                }

                // Logged only when every step above succeeded.
                UpdateLog($"eFactura actualizada correctamente.", idActualizacion);

            }
            catch (WarningException ex)
            {
                // Logged under the IdActualizacion carried by the exception, then rethrown.
                UpdateLog(ex.Message, ex.IdActualizacion);
                throw ex;
            }
            catch (Exception ex)
            {
                // Any other error is logged with the reinstall hint and turned into a warning, so
                // callers only ever see WarningException from this method.
                UpdateLog($"Error actualizando eFactura. Reinstale manualmente con AHORA Install. Error {ex.Message}", idActualizacion);
                throw new WarningException(ex.Message, idActualizacion);
            }
            finally
            {
                //Rearrancar el servicio si se paró y no llegó a arrancarse
                if (servicioParado)
                {
                    // A failed restart is only logged, so it cannot replace the exception already
                    // leaving the method.
                    try
                    {
                        // Runs after the try or catch, whichever ended the method.
                        Util.ServiceStart(eFacturaName);
                    }
                    catch (Exception ex)
                    {
                        // Logged only, never thrown.
                        UpdateLog($"Error arrancando eFactura {eFacturaName}: {ex.Message}", idActualizacion);
                    }
                }
                //Eliminar eFactura$Version
                Util.DeleteFolder(eFacturaRuta);
            }
        }


        /// <summary>
        /// Same stop, replace, merge and start flow as EFacturaUpdate, but for AHORA Servicio and
        /// with no configuration gate. It returns silently when the folder reported for the service
        /// does not exist.
        /// </summary>
        private void ServicioUpdate(NuGet.Versioning.NuGetVersion v, int idActualizacion)
        {
            // The connection is used only to read the package name.
            Connection db = new Connection(_dbOptions);
            DirectoryInfo parentInfo = Directory.GetParent(Directory.GetParent(APIActualizadorRuta).FullName);
            // For example, a base folder named Prod gives "AHORA Servicio Prod".
            string ServicioName = $"AHORA Servicio {parentInfo.Name}";
            // Set once this method has stopped the service, so finally can start it again on any
            // exit path.
            bool servicioParado = false;

            // The whole flow is guarded so each error leaves as a WarningException.
            try
            {
              
                //Comprobar si el directorio existe, en caso contrario salir;
                string servicePath = Util.ServicePath(ServicioName);
                // A missing folder is taken as "not installed" and returns without a warning.
                if (!Directory.Exists(servicePath))
                  return;

                //Comprobar si el servicio existe, en caso contrario devolver warning;
                if (!Util.ServiceExists(ServicioName, Dns.GetHostName()))
                    throw new WarningException($"{ServicioName} no encontrado como servicio windows. Reinstale manualmente con AHORA Install.",idActualizacion);

                // From here on the service will be stopped and its files replaced.
                UpdateLog($"Actualizando AHORA Servicio", idActualizacion);

                //Recuperar ID del proceso
                int servicePId = Util.ServiceProcessId(ServicioName);

                //Disparar excepción si servicio está instalado pero no disponible
                if (servicePId == -1)
                    throw new WarningException($"No ha sido posible recuperar el proceso asociado al servicio. Reinstale manualmente con AHORA Install.", idActualizacion);

                // 0 means no running process, so the stop is skipped; a positive id leads to the
                // stop-and-wait branch.
                if (servicePId == 0)
                    UpdateLog("Proceso no encontrado: saltando el paso de parar el servicio.", idActualizacion);
                //Parar el servicio
                else
                {
                    // Logged before the stop is requested.
                    UpdateLog($"Parando {ServicioName} en {Dns.GetHostName()}", idActualizacion);
                    // Stops the service through Util.ServiceStop, passing "AhoraServicio" as the
                    // second argument.
                    Util.ServiceStop(ServicioName, "AhoraServicio");
                    // Stays true for the rest of the call, so finally starts the service again
                    // even after the start at the end of try.
                    servicioParado = true;
                    //Bloquear hasta que termine el proceso
                    bool pExist = true;
                    // Polls once a second until no process id above 0 is reported, with no time
                    // limit.
                    while (pExist)
                    {
                        // Re-reads the process id on every pass.
                        pExist = Util.ServiceProcessId(ServicioName) > 0;
                        if (pExist)
                            Thread.Sleep(1000);
                    }
                }


                //Eliminar Servicio$Version
                Util.DeleteFolder(ServicioRuta);

                //Recuperar el nombre de la última versión del paquete Ahora.Servicio disponible.
                //El paquete *.Servicio se ha copiado previamente al directorio de paquetes AHORA_api\packages
                string zipPath = null;
                // Picks the dependency whose id ends in ".Servicio". A missing match leaves
                // zipPath null, and the extract step then throws, which ends as a warning.
                try
                {
                    // One cache context is shared by the dependency walk and the metadata lookup.
                    var cache = new SourceCacheContext();
                    // Searches only the local package repository.
                    SourceRepository repository = ActualizadorHelper.GetLocalPackageRepo();

                    // The set compares packages by identity, so the same id and version reached
                    // through several paths is kept once.
                    var availablePackages = new HashSet<SourcePackageDependencyInfo>(PackageIdentityComparer.Default);
                    // The parent package id is read from the database and paired with version v.
                    string apiId = ActualizadorHelper.GetPackageName(db);
                    PackageIdentity parentPackage = new PackageIdentity(apiId, v);
                    // Fills availablePackages with the dependencies of that package.
                    ActualizadorHelper.GetPackageDependencies(parentPackage, NuGetFramework.AnyFramework, cache, NullLogger.Instance, repository, availablePackages);

                    // When several ids end in ".Servicio", which one is taken is unspecified,
                    // because the set has no defined order.
                    SourcePackageDependencyInfo dependency = availablePackages.Where(p => p.Id.EndsWith(".Servicio", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (dependency != null)
                    {
                        // Builds an identity from the chosen dependency's id and version.
                        PackageIdentity pid = new PackageIdentity(dependency.Id, dependency.Version);
                        // The metadata resource is taken from the same local repository.
                        PackageMetadataResource resource = repository.GetResource<PackageMetadataResource>();

                        // Result blocks until the lookup ends; a failure becomes a warning in the
                        // catch below.
                        IPackageSearchMetadata metadata = resource.GetMetadataAsync(pid, cache, NullLogger.Instance, CancellationToken.None).Result;

                        // A null result is raised as an ordinary exception, which the catch below
                        // wraps as a warning.
                        if (metadata == null)
                            throw new Exception("No se encontró el paquete " + pid.ToString() + " en la caché local de paquetes");

                        // The cast holds for metadata from the local repository; any other type
                        // throws and becomes a warning.
                        string localpath = ((LocalPackageSearchMetadata)metadata).PackagePath;
                        // The folder that holds the package file is the base for the ZIP path.
                        string packageDirectory = new DirectoryInfo(localpath).Parent.FullName;
                        // The ZIP is expected at <folder holding the package
                        // file>\content\servicio\AhoraServicio.zip.
                        string zipFile = $"content\\servicio\\AhoraServicio.zip";
                        zipPath = Path.Combine(packageDirectory, zipFile);


                        // A missing ZIP is reported as a warning.
                        if (!File.Exists(zipPath))
                            throw new WarningException($"No se encontró el paquete de AHORA Servicio. Reinstale manualmente con AHORA Install.", idActualizacion);
                    }
                }
                catch (WarningException ex)
                {
                    // Warnings pass through unchanged, so the general catch does not wrap them
                    // again.
                    throw ex;
                }
                catch (Exception ex)
                {
                    // Any other lookup error becomes a warning carrying the original message.
                    throw new WarningException($"No ha sido posible obtener el paquete de AHORA Servicio. Reinstale manualmente con AHORA Install. Error {ex.Message}", idActualizacion);
                }

                //Extraer archivos paquete
                ZipFile.ExtractToDirectory(zipPath, ServicioRuta);

                //Actualizar ficheros
                UpdateLog($"Actualizando ficheros de {ServicioName}", idActualizacion);
                // Both files are listed as exceptions for the copy, but only
                // AhoraServicio.exe.config is merged afterwards; TBAI_config.xml gets no merge
                // step.
                var exceptionFiles = new List<string>() { "AhoraServicio.exe.config", "TBAI_config.xml" };
                // Copies from the extraction folder into the installed service folder.
                Util.CopyFolder(ServicioRuta, servicePath, null, exceptionFiles, true);

                //Combinar los archivos de configuración XML
                Util.XMLMerge(Path.Combine(servicePath, "AhoraServicio.exe.config"), Path.Combine(ServicioRuta, "AhoraServicio.exe.config"));

                //Arrancar el servicio
                UpdateLog($"Arrancando {ServicioName}", idActualizacion);
                // The service is started only if it is still registered.
                if (Util.ServiceExists(ServicioName, Dns.GetHostName()))
                {
                    // Started here on success; finally may call start again.
                    Util.ServiceStart(ServicioName);
                }

                // Logged only when every step above succeeded.
                UpdateLog($"AHORA Servicio actualizado correctamente.", idActualizacion);
            }
            catch (WarningException ex)
            {
                // Logged under the IdActualizacion carried by the exception, then rethrown
                // unchanged.
                UpdateLog(ex.Message, ex.IdActualizacion);
                throw ex;
            }
            catch (Exception ex)
            {
                // Any other error is logged with the reinstall hint.
                UpdateLog($"Error actualizando AHORA Servicio. Reinstale manualmente con AHORA Install. Error {ex.Message}", idActualizacion);
                // It is then converted, so callers only ever see WarningException from this
                // method.
                throw new WarningException(ex.Message, idActualizacion);
            }
            finally
            {
                //Rearrancar el servicio si se paró y no llegó a arrancarse
                if (servicioParado)
                {
                    // A failed restart is only logged, so it cannot replace the exception already
                    // leaving the method.
                    try
                    {
                        // Runs on every exit path once the service has been stopped.
                        Util.ServiceStart(ServicioName);
                    }
                    catch (Exception ex)
                    {
                        // Logged only, never thrown.
                        UpdateLog($"Error arrancando {ServicioName}: {ex.Message}", idActualizacion);
                    }
                }
                //Eliminar Servicio$Version
                Util.DeleteFolder(ServicioRuta);
            }
        }


        /// <summary>
        /// Codes with explicit values. Values 2 to 6 share both names and numbers with
        /// eOperacionesControlador, while 1 is named Check here and CheckVersion there.
        /// </summary>
        private enum eOperacionesActualizacion
        {
            /// <summary>
            /// The only member with value 0, so default(eOperacionesActualizacion) maps to it.
            /// </summary>
            NoEstablecida = 0,
            Check = 1,
            Update=2,
            DownloadScript = 3,
            RetryPrepare = 4,
            RetryUpdate = 5,
            BeginPrepare = 6,
        }

        /// <summary>
        /// Values 1 to 6 match eOperacionesActualizacion in number. CancelTask and UpdateStatus
        /// exist only here, and there is no member for 0, so default(eOperacionesControlador) has
        /// no name.
        /// </summary>
        private enum eOperacionesControlador
        {
            CheckVersion=1,
            Update=2,
            DownloadScript = 3,
            RetryPrepare = 4,
            RetryUpdate = 5,
            BeginPrepare = 6,
            CancelTask = 7,
            UpdateStatus = 8
        }
    }
}
