/*
 * Puts an authenticated HTTP POST interface over the update service. Each action first checks the
 * "Actualizador:Active" configuration flag and then calls the matching method of the injected
 * ActualizadorService. CheckVersion and UpdateStatus return the service's result as JSON,
 * DownloadScript returns the script text as a plain-text file, and the other actions return a
 * fixed confirmation message. Any exception, including the one thrown for an inactive flag, is
 * logged with the action name and the full exception text, then answered as 400 with only the
 * message in an Error property. Update forwards to UpdateV2 with backup and single-user both off,
 * and every action is hidden from the generated API description.
 */
using ApiObjects;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.Annotations;

namespace ApiControllers
{
    [ApiController]
    public class ActualizadorController : ControllerBase
    {
        private readonly IConfiguration _conf;
        private readonly ILogger<ActualizadorController> _logger;
        /// <summary>
        /// The service is injected as its concrete class, so the container must register it under
        /// exactly this type or the controller cannot be activated.
        /// </summary>
        private readonly CalneRel.Services.ActualizadorService _service;
        public ActualizadorController(IConfiguration iconfiguration, IOptions<DatabaseOptions> dbOptions, ILogger<ActualizadorController> logger, CalneRel.Services.ActualizadorService service)
        {
            _conf = iconfiguration;
            _logger = logger;
            _service = service;
        }

        [Route("api/[controller]/CheckVersion")]
        [HttpPost]
        [SwaggerOperation(Summary = "CheckVersion", Description = "Comprueba si existe una nueva versión para actualizar")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        public IActionResult CheckVersion([FromBody] ActualizadorCheckVersionParams checkParams)
        {
            try
            {
                // Convert.ToBoolean on a configuration string gives false for a missing key, so
                // the service counts as inactive. It accepts "true" or "false" in any case, and
                // other text such as "1" throws FormatException, which the catch below also turns
                // into a 400.
                if (!Convert.ToBoolean(_conf["Actualizador:Active"]))
                    throw new Exception("Servicio de actualización no activo. Compruebe la configuración del sistema");

                // This is the only action with an object body: ActualizadorCheckVersionParams goes
                // to the service unchanged, and its return value becomes the 200 body.
                var result = _service.CheckVersion(checkParams);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // The log gets ex.ToString(), which includes type, stack trace and inner
                // exceptions, while the client receives only ex.Message.
                _logger.LogError("ActualizadorController.CheckVersion:" + ex.ToString());
                return BadRequest(new { Error = ex.Message });
            }
        }

        /// <summary>
        /// As in the other id-based actions, the body is a bare JSON number such as 42, bound
        /// directly to idActualizacion rather than wrapped in an object.
        /// </summary>
        [Route("api/[controller]/BeginPrepare")]
        [HttpPost]
        [SwaggerOperation(Summary = "BeginPrepare", Description = "Inicia el proceso de preparación de actualización")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        public IActionResult BeginPrepare([FromBody] int idActualizacion)
        {
            try
            {
                if (!Convert.ToBoolean(_conf["Actualizador:Active"]))
                    throw new Exception("Servicio de actualización no activo. Compruebe la configuración del sistema");

                // The response only says the preparation was started; the process's state can be
                // queried afterwards through UpdateStatus with the same id.
                _service.BeginPrepare(idActualizacion);
                return Ok("La preparación de la actualización se inició con éxito");
            }
            catch (Exception ex)
            {
                _logger.LogError("ActualizadorController.BeginPrepare:" + ex.ToString());
                return BadRequest(new { Error = ex.Message });
            }
        }

        [Route("api/[controller]/RetryUpdate")]
        [HttpPost]
        [SwaggerOperation(Summary = "RetryUpdate", Description = "Reintenta ejecutar el proceso de actualización")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        public IActionResult RetryUpdate([FromBody] int idActualizacion)
        {
            try
            {
                if (!Convert.ToBoolean(_conf["Actualizador:Active"]))
                    throw new Exception("Servicio de actualización no activo. Compruebe la configuración del sistema");

                // The success text reports that a new update preparation was generated, which
                // differs from RetryPrepare below, whose text reports that a retry of preparation
                // was started.
                _service.RetryUpdate(idActualizacion);
                return Ok("Se generó una nueva preparación de actualización con éxito");
            }
            catch (Exception ex)
            {
                _logger.LogError("ActualizadorController.RetryUpdate:" + ex.ToString());
                return BadRequest(new { Error = ex.Message });
            }
        }

        [Route("api/[controller]/RetryPrepare")]
        [HttpPost]
        [SwaggerOperation(Summary = "RetryPrepare", Description = "Reintenta ejecutar el proceso de preparación de actualización")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        public IActionResult RetryPrepare([FromBody] int idActualizacion)
        {
            try
            {
                if (!Convert.ToBoolean(_conf["Actualizador:Active"]))
                    throw new Exception("Servicio de actualización no activo. Compruebe la configuración del sistema");

                // Same guard and error handling as the other actions; any exception from the
                // service for this id comes back as a 400 with its message.
                _service.RetryPrepare(idActualizacion);
                return Ok("Se inició el reintento de preparación de actualización");
            }
            catch (Exception ex)
            {
                _logger.LogError("ActualizadorController.RetryPrepare:" + ex.ToString());
                return BadRequest(new { Error = ex.Message });
            }
        }

        [Route("api/[controller]/CancelTask")]
        [HttpPost]
        [SwaggerOperation(Summary = "CancelTask", Description = "Cancela la tarea actual de preparación o actualización")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        public IActionResult CancelTask([FromBody] int idActualizacion)
        {
            try
            {
                if (!Convert.ToBoolean(_conf["Actualizador:Active"]))
                    throw new Exception("Servicio de actualización no activo. Compruebe la configuración del sistema");

                // Cancellation is by update id; the caller gets the fixed success text only when
                // the service call returns without throwing.
                _service.CancelTask(idActualizacion);
                return Ok("Se canceló con éxito la tarea");
            }
            catch (Exception ex)
            {
                _logger.LogError("ActualizadorController.CancelTask:" + ex.ToString());
                return BadRequest(new { Error = ex.Message });
            }
        }

        [Route("api/[controller]/Update")]
        [HttpPost]
        [SwaggerOperation(Summary = "Update", Description = "Ejecuta el proceso de actualización")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        public IActionResult Update([FromBody] int idActualizacion)
        {
            try
            {
                // Forwards with Backup and SingleUser both false, so the active-flag check, the
                // logging and the response all come from UpdateV2. For example, a body of 7
                // becomes UpdateV2 with IdActualizacion 7.
                return UpdateV2(new ActualizadorUpdateParams
                {
                    IdActualizacion = idActualizacion,
                    Backup = false,
                    SingleUser = false
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("ActualizadorController.Update:" + ex.ToString());
                return BadRequest(new { Error = ex.Message });
            }
        }

        /// <summary>
        /// Takes the full parameter object, so callers can ask for a backup or single-user mode,
        /// which the plain Update action always passes as false.
        /// </summary>
        [Route("api/[controller]/UpdateV2")]
        [HttpPost]
        [SwaggerOperation(Summary = "UpdateV2", Description = "Ejecuta el proceso de actualización (v2)")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        public IActionResult UpdateV2([FromBody] ActualizadorUpdateParams dataUpdate)
        {
            try
            {
                if (!Convert.ToBoolean(_conf["Actualizador:Active"]))
                    throw new Exception("Servicio de actualización no activo. Compruebe la configuración del sistema");

                _service.Update(dataUpdate);
                return Ok("Actualización inicializada con éxito");
            }
            catch (Exception ex)
            {
                _logger.LogError("ActualizadorController.Update:" + ex.ToString());
                return BadRequest(new { Error = ex.Message });
            }
        }

        [Route("api/[controller]/DownloadScript")]
        [HttpPost]
        [SwaggerOperation(Summary = "DownloadScript", Description = "Descarga el script de una actualización")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        public IActionResult DownloadScript([FromBody] int idActualizacion)
        {
            try
            {
                if (!Convert.ToBoolean(_conf["Actualizador:Active"]))
                    throw new Exception("Servicio de actualización no activo. Compruebe la configuración del sistema");

                string sql = _service.DownloadScript(idActualizacion);
                // The script string is encoded as UTF-8 without a byte-order mark and sent as
                // text/plain with no download name. The client therefore receives the raw text in
                // the response body.
                return File(System.Text.Encoding.UTF8.GetBytes(sql), "text/plain");
            }
            catch (Exception ex)
            {
                _logger.LogError("ActualizadorController.DownloadScript:" + ex.ToString());
                return BadRequest(new { Error = ex.Message });
            }
        }

        [Route("api/[controller]/UpdateStatus")]
        [HttpPost]
        [SwaggerOperation(Summary = "UpdateStatus", Description = "Comprueba el estado en el que se encuentra un proceso de actualización")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        public IActionResult UpdateStatus([FromBody] int idActualizacion)
        {
            try
            {
                if (!Convert.ToBoolean(_conf["Actualizador:Active"]))
                    throw new Exception("Servicio de actualización no activo. Compruebe la configuración del sistema");

                // The service's status object is serialized as the 200 body; an unknown id or
                // other service failure arrives through the catch as a 400.
                var result = _service.UpdateStatus(idActualizacion);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError("ActualizadorController.UpdateStatus:" + ex.ToString());
                return BadRequest(new { Error = ex.Message });
            }
        }
    }
}
