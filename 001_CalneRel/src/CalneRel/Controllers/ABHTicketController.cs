/*
 * Exposes ticket operations as HTTP endpoints under api/ABHTicket, each requiring an authenticated
 * caller and passing through the Impersonar filter. Every action builds a new ABHTicket from the
 * injected configuration, database options, ABHService, logger and DatabaseContext, then calls one
 * method on it. Success returns 200, while any exception is logged with the controller and action
 * name and returned as 400 with only its message in a "result" property. Apart from the injected
 * services, no state is kept between requests. Every action is hidden from the generated API
 * description.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http;
using ApiObjects;
using ApiFilters;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using System.Net.Http.Headers;
using Microsoft.Data.SqlClient;
using System.Dynamic;
using Microsoft.Extensions.FileProviders;
using Swashbuckle.AspNetCore.Annotations;
using CalneRel;
using CalneRel.Services;

namespace ApiControllers
{
    /// <summary>
    /// [ApiController] applies binding-source inference and automatic 400 responses for invalid
    /// models before an action runs. ServiceFilter resolves Impersonar from the dependency
    /// container, so that filter must be registered there or requests cannot be served.
    /// </summary>
    [ApiController]
    [ServiceFilter(typeof(ApiFilters.Impersonar))]
    public class ABHTicketController : ControllerBase
    {
        /// <summary>
        /// The database options and context are not used by the controller itself; they are only
        /// passed on to each ABHTicket it builds.
        /// </summary>
        private readonly IOptions<DatabaseOptions> _dbOptions;
        private readonly DatabaseContext _dbContext;
        private readonly IConfiguration _iconfiguration;
        private readonly ILogger<ABHTicketController> _logger;
        /// <summary>
        /// The concrete ABHService class is injected, not an interface, so the container must
        /// register that class itself.
        /// </summary>
        private readonly CalneRel.Services.ABHService _abhService;
        private ApiError _ApiError;
        private readonly bool _isDebug;

        public ABHTicketController(
            IConfiguration iconfiguration,
            IOptions<DatabaseOptions> dbOptions,
            ILogger<ABHTicketController> logger,
            CalneRel.Services.ABHService abhService,
            DatabaseContext dbContext)
        {
            _iconfiguration = iconfiguration;
            _dbOptions = dbOptions;
            _ApiError = new ApiError();
            // Only the logger is checked for null. A null configuration would fail at the TryParse
            // lookup below, and the other services are stored as received.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _abhService = abhService;
            _dbContext = dbContext;

            // "Serilog:ManualLog" is read as a boolean: "true" or "True" gives true, while a
            // missing key or text such as "1" leaves _isDebug false.
            if (!bool.TryParse(_iconfiguration["Serilog:ManualLog"], out _isDebug))
            {
                _isDebug = false;
            }
        }


        /// <returns>Listado de gastos entre un rango de fechas y/o por tipo de gasto.</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpGet]
        [Route("api/[controller]/Gastos")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "Gastos",
            Description = "Obtiene los gastos por tipo entre fechas")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult Gastos([FromQuery] ABHTicketGastosParams abhTicketGastosParams = null)
        {
            // Building ABHTicket is also inside the try, so a failure in its constructor becomes a
            // 400 carrying the exception message.
            try
            {
                // A new ABHTicket is built per request and receives this controller's
                // ILogger<ABHTicketController>, so its log entries carry the controller's logging
                // category.
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // For GET api/ABHTicket/Gastos, the query-string fields bind into
                // ABHTicketGastosParams.
                string result = abhTicket.Gastos(abhTicketGastosParams);
                // The string result is wrapped, so the body looks like {"result": "..."}.
                return Ok(new { result });
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.Gastos:" + ex.ToString());
                // Only ex.Message reaches the client; the stack and inner exceptions appear only
                // in the log entry above.
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <param name="id">Id del gasto</param>
        /// <returns>Datos del gasto indicado</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpGet]
        [Route("api/[controller]/Gasto")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "GasGastotos",
            Description = "Obtiene un gasto por Id")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult Gasto([FromQuery] string id = null)
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // For GET api/ABHTicket/Gasto?id=..., id stays null if the query parameter is
                // missing and is passed on unchanged.
                return Ok(new { result = abhTicket.Gasto(id) });
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.Gasto:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpGet]
        [Route("api/[controller]/GastoImagen")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "GastoImagen",
            Description = "Obtiene la captura asociada a un gasto")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult GastoImagen([FromQuery] string remoteUri = null)
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // Unlike most actions, this one serializes the returned object directly without
                // the "result" wrapper, so clients read it at the top level of the body. remoteUri
                // comes from the query string and may be null.
                return Ok(abhTicket.GastoImagen(remoteUri));
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.GastoImagen:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <returns>Listado de usuarios</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpGet]
        [Route("api/[controller]/Usuarios")]
        [ApiExplorerSettingsAttribute(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "Usuarios",
            Description = "Obtiene los usuarios")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult Usuarios()
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // GET api/ABHTicket/Usuarios takes no input and returns the list under "result".
                return Ok(new { result = abhTicket.Usuarios() });
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.Usuarios:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <param name="id">Nick ID O Nombre</param>
        /// <returns>Datos del usuario</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpGet]
        [Route("api/[controller]/Usuario")]
        [ApiExplorerSettingsAttribute(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "Usuario",
            Description = "Obtiene los datos del usuario indicado")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult Usuario([FromQuery] string id = null)
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // id comes from the query, given as a nick, ID or name per the doc comment, and is
                // null if absent.
                return Ok(new { result = abhTicket.Usuario(id) });
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.Usuario:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <returns>Usuario de la conexión</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpGet]
        [Route("api/[controller]/UsuarioActual")]
        [ApiExplorerSettingsAttribute(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "UsuarioActual",
            Description = "Obtiene el usuario de la conexión")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult UsuarioActual()
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // Only the current user's id is returned, converted to a string. If UsuarioActual
                // returns null, the member access throws and the client gets a 400 with the
                // NullReferenceException message.
                return Ok(new { result = abhTicket.UsuarioActual().id.ToString()});
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.UsuarioActual:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <returns>Empresas del usuario indicado</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpGet]
        [Route("api/[controller]/Empresas")]
        [ApiExplorerSettingsAttribute(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "Empresas",
            Description = "Obtiene las empresas del usuario pasado")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult Empresas([FromQuery] string userId = null)
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // userId comes from the query and may be null; the companies are returned under
                // "result".
                return Ok(new { result = abhTicket.Empresas(userId) });
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.Empresas:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <returns>Categorias</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpGet]
        [Route("api/[controller]/Categorias")]
        [ApiExplorerSettingsAttribute(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "Empresas",
            Description = "Obtiene las categorias (Tipos de gastos)")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult Categorias()
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // GET api/ABHTicket/Categorias takes no input and returns the categories under
                // "result".
                return Ok(new { result = abhTicket.Categorias() });
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.Categorias:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <returns>Formas de pago</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpGet]
        [Route("api/[controller]/FormasPago")]
        [ApiExplorerSettingsAttribute(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "FormasPago",
            Description = "Obtiene las Formas de Pago")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult FormasPago()
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // GET api/ABHTicket/FormasPago takes no input and returns the payment methods
                // under "result".
                return Ok(new { result = abhTicket.FormasPago() });
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.FormasPago:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <returns>Centros de coste</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpGet]
        [Route("api/[controller]/CentrosCoste")]
        [ApiExplorerSettingsAttribute(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "FormasPago",
            Description = "Obtiene las Formas de Pago")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult CentrosCoste()
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // GET api/ABHTicket/CentrosCoste takes no input and returns the cost centres under
                // "result".
                return Ok(new { result = abhTicket.CentrosCoste() });
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.CentrosCoste:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <returns>Todos los valores de un configurable</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpGet]
        [Route("api/[controller]/Valores")]
        [ApiExplorerSettingsAttribute(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "Valores",
            Description = "Obtiene los valores de un configurable")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult Valores([FromQuery] string fieldId = null)
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // Like GastoImagen, this returns the values unwrapped. fieldId comes from the
                // query and may be null.
                return Ok(abhTicket.Valores(fieldId));
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.Valores:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <returns>Un valor concreto de un configurable</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpGet]
        [Route("api/[controller]/Valor")]
        [ApiExplorerSettingsAttribute(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "Valor",
            Description = "Obtiene un valor concreto de un campo configurable concreto")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult Valor([FromQuery] ABHTicketValoresParams abhTicketValoresParams)
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // The query string binds into ABHTicketValoresParams and the value is returned
                // unwrapped. Failures still use the {"result": message} shape, so clients must
                // tell success from failure by status code, not by body shape.
                return Ok(abhTicket.Valor(abhTicketValoresParams));
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.Valor:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <returns>Crea un nuevo valor para el campo configurable indicado</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpPost]
        [Route("api/[controller]/CrearValor/{fieldId}")]
        [ApiExplorerSettingsAttribute(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "CrearValor",
            Description = "Crea un nuevo valor para el campo configurable indicado")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult CrearValor(string fieldId, [FromBody] ABHTicketValorParams abhTicketValorParams)
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // For POST api/ABHTicket/CrearValor/{fieldId}, fieldId binds from the route
                // segment by name, so a request to .../CrearValor/7 gives "7". The JSON body binds
                // into ABHTicketValorParams, and the created value is returned unwrapped.
                return Ok(abhTicket.CrearValor(fieldId, abhTicketValorParams));
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.CrearValor:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <returns>Edita el valor del campo indicado</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpPut]
        [Route("api/[controller]/ActualizarValor")]
        [ApiExplorerSettingsAttribute(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "ActualizarValor",
            Description = "Actualiza los datos de un valor concreto para el campo configurable indicado")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult ActualizarValor([FromQuery] ABHTicketValoresParams abhTicketValoresParams, [FromBody] ABHTicketValorParams abhTicketValorParams)
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // PUT api/ABHTicket/ActualizarValor selects the value through query-string fields
                // and takes the new data from the JSON body; both objects are passed on together.
                return Ok(abhTicket.ActualizarValor(abhTicketValoresParams, abhTicketValorParams));
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.ActualizarValor:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }


        /// <returns>Activa el valor del campo indicado</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpPatch]
        [Route("api/[controller]/ActivarValor")]
        [ApiExplorerSettingsAttribute(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "ActivarValor",
            Description = "Activa un valor concreto para el campo configurable indicado")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult ActivarValor([FromQuery] ABHTicketValoresParams abhTicketValoresParams)
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // This PATCH has no body: the query fields select the value to activate, and the
                // result is returned unwrapped.
                return Ok(abhTicket.ActivarValor(abhTicketValoresParams));
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.ActivarValor:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <returns>Desactiva el valor del campo indicado</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpPatch]
        [Route("api/[controller]/DesactivarValor")]
        [ApiExplorerSettingsAttribute(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "ActivarValor",
            Description = "Desactiva un valor concreto para el campo configurable indicado")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult DesactivarValor([FromQuery] ABHTicketValoresParams abhTicketValoresParams)
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // Works like ActivarValor on its own route, with the same query shape selecting
                // the value to deactivate.
                return Ok(abhTicket.DesactivarValor(abhTicketValoresParams));
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.DesactivarValor:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <returns>Elimina el valor del campo indicado</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpDelete]
        [Route("api/[controller]/EliminarValor")]
        [ApiExplorerSettingsAttribute(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "EliminarValor",
            Description = "Elimina un valor concreto para el campo configurable indicado")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult EliminarValor([FromQuery] ABHTicketValoresParams abhTicketValoresParams)
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // A false return is not an exception. It produces a 400 with a fixed message,
                // while a thrown error produces a 400 with its own message, so both kinds of
                // failure share status and shape.
                if (abhTicket.EliminarValor(abhTicketValoresParams))
                {
                    return Ok(new { result = "Registro eliminado correctamente." });
                }
                else
                {
                    // Only the text tells this failure apart from an exception's 400, since both
                    // use the same "result" property.
                    return BadRequest(new { result = "No ha sido posible eliminar el registro." });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.EliminarValor:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <returns>Sincroniza los valores del configurable dado</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpPost]
        [Route("api/[controller]/SincronizarValores")]
        [ApiExplorerSettingsAttribute(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "SincronizarValores",
            Description = "Sincroniza los valores de un configurable")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult SincronizarValores([FromBody] ABHTicketSyncParams abhTicketSyncParams)
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // Only fieldId from the JSON body is passed on. Any return value is ignored, and
                // success always returns the same confirmation text.
                abhTicket.SincronizarValores(abhTicketSyncParams.fieldId);
                return Ok(new { result = "Acción ejecutada correctamente." });
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.SincronizarValores:" + ex.ToString());
                return BadRequest(new { result = ex.Message });
            }
        }

        /// <returns>Sincronización completa</returns>
        /// <response code="400">Error de validación</response>
        /// <response code="200">Ejecución Correcta</response>
        [HttpPost]
        [Route("api/[controller]/Sincronizar")]
        [ApiExplorerSettingsAttribute(IgnoreApi = true)]
        [SwaggerOperation(
            Summary = "Sincronizar",
            Description = "Sincronización completa")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Authorize]
        public IActionResult Sincronizar()
        {
            try
            {
                ABHTicket abhTicket = new ABHTicket(_iconfiguration, _dbOptions, _abhService, _logger, _dbContext);
                // POST api/ABHTicket/Sincronizar takes no input and sends whatever Sincronizar
                // returns under "result".
                return Ok(new { result = abhTicket.Sincronizar()});
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicketController.Sincronizar:" + ex.ToString());
                // Every action logs with its own prefix, so entries from these identical handlers
                // can be told apart in the log.
                return BadRequest(new { result = ex.Message });
            }
        }
    }
}
