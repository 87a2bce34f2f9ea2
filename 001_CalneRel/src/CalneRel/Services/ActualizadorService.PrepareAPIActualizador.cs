/*
 * Prepares an update through a separate helper API process and waits for it to finish. It finds
 * the newest update record whose target version matches v and checks that the record's state
 * allows preparation. It then marks the record as preparing, deploys, starts and calls the API,
 * and polls the record every five seconds. Throughout, it works on shared fields (apiURL,
 * apiProcess, APIActualizadorRuta, the cancellation token). On failure it logs, writes the error
 * state and rethrows, and a finally block kills any process still running.
 */
using System;


using System.Threading;

using Microsoft.Extensions.Logging;

using Microsoft.Extensions.Options;

using NuGet.Versioning;

using ApiObjects;
using ApiUtilities;
namespace CalneRel.Services
{
    public partial class ActualizadorService
    {
        private void DoPrepareUpdateAPIActualizador(NuGetVersion v, int IdDocSesion, string IdAplicacion, eOperacionesControlador Operacion)
        {
            // Stays 0 if the lookup fails, so the catch then logs and writes the error state
            // against id 0.
            int IdActualizacion = 0;
            var cnn = new Connection(_dbOptions);

            try
            {
                object result = cnn.GetValue("SELECT TOP 1 IdActualizacion FROM Ahora_Actualizaciones WHERE VersionDestino = '" + v.Major + "." + v.Minor + "." + v.Patch + "." + v.Revision + "' ORDER BY IdActualizacion DESC");
                if (result == null || result.Equals(DBNull.Value))
                {
                    throw new Exception("No se encontró registro de actualización");
                }
                IdActualizacion = (int)result;
                _logger.LogInformation("ActualizadorService.DoPrepareUpdateAPIActualizador: preparando IdActualizacion " + IdActualizacion);
                UpdateRecordState state = (UpdateRecordState)(int)cnn.GetValue($"SELECT IdEstado FROM Ahora_Actualizaciones WHERE IdActualizacion = {IdActualizacion}");
                // Only a fresh record or one that failed a previous preparation may be prepared,
                // which lets a failed preparation be retried.
                if (state != UpdateRecordState.NoInstalado && state != UpdateRecordState.ErrorPreparandoActualizacion)
                {
                    throw new Exception("(DoPrepareUpdateAPIActualizador) Estado " + state.ToString() + " no válido para el registro de actualización " + IdActualizacion);
                }
                // Set before the API starts, so the polling loop below keeps waiting while the
                // state is PreparandoActualizacion.
                cnn.ExecuteSql($"UPDATE Ahora_Actualizaciones SET IdEstado = {(int)UpdateRecordState.PreparandoActualizacion} WHERE IdActualizacion = {IdActualizacion}");
                APIDeploy(v, IdActualizacion);
                // Read right after APIDeploy, so apiURL must hold an address by this point.
                if (string.IsNullOrEmpty(apiURL)) throw new Exception("No se ha podido obtener una URL válida para la API Actualizador");
                APIRun(IdActualizacion, apiURL);
                APICall(apiURL, IdActualizacion, Operacion, IdDocSesion, IdAplicacion);

                while (true)
                {
                    // Read before the state query, so if the API writes its final state and then
                    // exits, the state check ends the loop before the exit check throws.
                    bool apiFinalizada = apiProcess == null || apiProcess.HasExited;
                    state = (UpdateRecordState)(int)cnn.GetValue($"SELECT IdEstado FROM Ahora_Actualizaciones WHERE IdActualizacion = {IdActualizacion}");
                    // Any other state ends polling, including error states; this method does not
                    // tell them apart.
                    if (state != UpdateRecordState.NoInstalado && state != UpdateRecordState.PreparandoActualizacion) break;
                    // Cancellation leaves the loop without an error and still runs the shutdown
                    // and folder deletion below.
                    if (prepareTaskCancellationToken.IsCancellationRequested) break;
                    if (apiFinalizada) throw new Exception("La API Actualizador finalizó sin terminar la preparación");
                    Thread.Sleep(5000);
                }

                if (apiProcess != null && !apiProcess.HasExited)
                {

                    _logger.LogInformation("ActualizadorService.DoPrepareUpdateAPIActualizador: preparación finalizada, proceso a cerrar encontrado.");
                    apiProcess.Kill(true);
                    // Waiting for exit keeps the folder from being deleted while the process tree
                    // still runs.
                    apiProcess.WaitForExit();
                    apiProcess = null;
                    _logger.LogInformation("ActualizadorService.DoPrepareUpdateAPIActualizador: preparación finalizada, proceso cerrado.");
                }
                _logger.LogInformation("ActualizadorService.DoPrepareUpdateAPIActualizador: preparación finalizada, eliminando carpeta " + APIActualizadorRuta);
                Util.DeleteFolder(APIActualizadorRuta);
            }
            catch (Exception ex)
            {
                _logger.LogError("ActualizadorService.DoPrepareUpdateAPIActualizador:" + ex.ToString());
                UpdateLog("Error preparando actualización :" + ex.ToString(), IdActualizacion);

                cnn.ExecuteSql($"UPDATE Ahora_Actualizaciones SET IdEstado = {(int)UpdateRecordState.ErrorPreparandoActualizacion} WHERE IdActualizacion = {IdActualizacion}");
                // Rethrown after the record is marked, so the caller still sees the failure and a
                // later call can retry this record.
                throw;
            }
            finally
            {
                // Reached when an exception skipped the normal shutdown; unlike that path, it also
                // clears apiURL.
                if (apiProcess != null && !apiProcess.HasExited)
                {
                    _logger.LogInformation("ActualizadorService.DoPrepareUpdateAPIActualizador.Finally: preparación finalizada, proceso a cerrar encontrado");
                    apiURL = "";
                    apiProcess.Kill(true);
                    apiProcess.WaitForExit();
                    apiProcess = null;
                    _logger.LogInformation("ActualizadorService.DoPrepareUpdateAPIActualizador.Finally: preparación finalizada, proceso cerrado.");
                }
            }
        }
    }
}
