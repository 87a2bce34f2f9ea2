/*
 * Exposes three authorized endpoints, hidden from the API explorer, that pass document signing
 * work to ABHSign. Each request builds a fresh ABHSign from the injected configuration, database
 * options, ABHService and logger, calls one of its methods and wraps the outcome. Any exception is
 * logged with its full text. The caller gets a 400 holding only the exception message in
 * ApiConstructorRespuesta, so stack traces stay in the log.
 */
using CalneRel.Services;
using ApiObjects;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.Annotations;
using System;


namespace ApiControllers
{
    [Microsoft.AspNetCore.Mvc.ApiController]
    public class ABHSignController : ControllerBase
    {
        private readonly IOptions<DatabaseOptions> _dbOptions;
        private readonly IConfiguration _iconfiguration;
        private readonly ILogger<ABHSignController> _logger;
        private readonly ABHService _abhService;
        private ApiError _ApiError;

        private readonly bool _isDebug = false;

        /// <summary>
        /// Only the logger is checked for null here. A missing logger makes construction fail with
        /// ArgumentNullException, while the other dependencies are stored as given.
        /// </summary>
        public ABHSignController(IConfiguration iconfiguration, IOptions<DatabaseOptions> dbOptions, ILogger<ABHSignController> logger, ABHService abhService)
        {
            _iconfiguration = iconfiguration;
            _dbOptions = dbOptions;
            _ApiError = new ApiError();
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _abhService = abhService;

            // Reads a boolean from the Serilog:ManualLog setting. TryParse ignores case, so "True"
            // yields true, while a missing key or a value such as "yes" fails to parse and leaves
            // the flag false.
            if (!Boolean.TryParse(_iconfiguration["Serilog:ManualLog"], out _isDebug))
            {
                _isDebug = false;
            }
        }

        /// <summary>
        /// Firmar
        /// </summary>
        [HttpPost]
        [Microsoft.AspNetCore.Mvc.Route("api/[controller]/Firmar")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Microsoft.AspNetCore.Mvc.ApiExplorerSettings(IgnoreApi = true)]
        [Microsoft.AspNetCore.Authorization.Authorize]
        [SwaggerOperation(
            Summary = "Firmar",
            Description = "Envío de documento para firmar"
        )]
        public IActionResult Firmar([FromBody] ApiObjects.ABHSignParams abhSignParams = null)
        {
            try
            {

                // Enviamos el documento a firmar
                ApiObjects.ABHSign abhSign = new ABHSign(_iconfiguration,  _dbOptions, _abhService, _logger);
                // The body is optional, so a request without one passes null straight to
                // ABHSign.Firmar, which decides what to do with it.
                abhSign.Firmar(abhSignParams);

                // The success message is fixed, and no result from Firmar reaches the caller.
                var API = new ApiConstructorRespuesta<string>("Documento enviado correctamente.");

                return Ok(API);

            }
            catch (Exception e)
            {
                _logger.LogError("ABHsignController.Firmar:" + e.ToString());
                var API = new ApiConstructorRespuesta<string>(e.Message);

                return BadRequest(API);
            }

        }

        /// <summary>
        /// Consultar
        /// </summary>
        [HttpPost]
        [Microsoft.AspNetCore.Mvc.Route("api/[controller]/Consultar")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Microsoft.AspNetCore.Mvc.ApiExplorerSettings(IgnoreApi = true)]
        [Microsoft.AspNetCore.Authorization.Authorize]
        [SwaggerOperation(
            Summary = "Consultar",
            Description = "Refresca los estados de las firmas pendientes"
        )]
        public IActionResult Consultar()
        {
            try
            {
                ApiObjects.ABHSign abhSign = new ABHSign(_iconfiguration, _dbOptions, _abhService, _logger);
                // Nothing from the request is passed, so the call works only from the dependencies
                // given to ABHSign.
                abhSign.Consultar();

                var API = new ApiConstructorRespuesta<string>("Acción ejecutándose correctamente.");

                return Ok(API);

            }
            catch (Exception e)
            {
                _logger.LogError("ABHsignController.Consultar:" + e.ToString());

                var API = new ApiConstructorRespuesta<string>(e.Message);

                return BadRequest(API);
            }
        }

        /// <summary>
        /// Creditos
        /// </summary>
        [HttpGet]
        [Microsoft.AspNetCore.Mvc.Route("api/[controller]/Creditos")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [Microsoft.AspNetCore.Mvc.ApiExplorerSettings(IgnoreApi = true)]
        [Microsoft.AspNetCore.Authorization.Authorize]
        [SwaggerOperation(
            Summary = "Creditos",
            Description = "Devuelve el saldo de créditos pendientes"
        )]
        public IActionResult Creditos()
        {
            try
            {
                ApiObjects.ABHSign abhSign = new ABHSign(_iconfiguration, _dbOptions, _abhService, _logger);
                string creditos = abhSign.Creditos();

                // Unlike the other endpoints, the success body here is the bare string from
                // Creditos rather than an ApiConstructorRespuesta wrapper. Clients therefore read
                // two shapes: a bare string on 200 and a wrapped message on 400.
                return Ok(creditos);

            }
            catch (Exception e)
            {
                _logger.LogError("ABHsignController.Creditos:" + e.ToString());

                var API = new ApiConstructorRespuesta<string>(e.Message);

                return BadRequest(API);
            }

        }
    }
}
