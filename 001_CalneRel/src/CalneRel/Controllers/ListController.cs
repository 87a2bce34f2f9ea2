using ApiObjects;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;
using System;
using System.Globalization;
using System.Security.Claims;
using System.Xml;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;



namespace ApiControllers
{
    [Produces("application/json")]
    [ApiController]
    public class ListController : ControllerBase
    {
        private readonly IOptions<DatabaseOptions> _dbOptions;
        private readonly IConfiguration _iconfiguration;
        private readonly ILogger<ListController> _logger;
        private ApiError _ApiError;
        private readonly bool _isDebug;

        public ListController(IOptions<DatabaseOptions> dbOptions, ILogger<ListController> logger, IConfiguration iconfiguration)
        {
            _dbOptions = dbOptions;
            _ApiError = new ApiError();
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _iconfiguration = iconfiguration;
            // Request logging is on only when Serilog:ManualLog parses as true. A missing or
            // unparsable value leaves it off.
            if (!bool.TryParse(_iconfiguration["Serilog:ManualLog"], out _isDebug))
            {
                _isDebug = false;
            }
        }

        /// <summary>
        /// Obtiene una colección de elementos de una lista del APPLUS
        /// </summary>
        /// <remarks>
        /// Ejecuta el proceso de obtención de la colección respetando los filtros: Where, ordenación y límites
        /// contenidos en el APIStatement que se pasa por parámetro.
        /// ObjectName != "" Se ejecutará el stored "pAPI_GenericList_" + ObjectName
        /// El parámetro "Filter"(APIStatement) es opcional
        /// </remarks>
        /// <response code="400">Validation error</response>
        /// <response code="200">Ejecución correcta</response>        
        [HttpPost]
        [Authorize]
        [Route("api/[controller]/{ObjectName}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult List(String ObjectName, [FromBody] APIStatement Filter = null)
        {
            try
            {
                // Establecemos los valores por defecto de la conexión realizada con token
                String UserName = User.FindFirst(c => c.Type == "User")?.Value;
                String ApplicationId = User.FindFirst(c => c.Type == "ApplicationId")?.Value;
                // A missing IdDocSesion claim becomes 0, as Convert.ToInt32 maps null to 0.
                Int32 IdDocSesion = Convert.ToInt32(User.FindFirst(c => c.Type == "IdDocSesion")?.Value);

                ApiProcess _process = new ApiProcess(_dbOptions, _iconfiguration);
                if (_isDebug)
                {
                    // The start time is always formatted as es-ES, whatever the server culture,
                    // and the whole filter is logged as JSON.
                    _logger.LogWarning("{ListName} {HoraInicio} {Filter}", ObjectName, DateTime.Now.ToString(new CultureInfo("es-ES")), JsonConvert.SerializeObject(Filter));
                }
                // Single quotes in Where are doubled before it reaches GetCollection, so a='x'
                // becomes a=''x''. A null Where stays null, and Select is passed untouched. With
                // no body, both are null.
                XmlDocument _XmlResult = _process.GetCollection(ObjectName, Filter?.Select, (Filter?.Where == null) ? Filter?.Where : Filter.Where.Replace("'", "''"), new Connection(UserName, ApplicationId, IdDocSesion, _dbOptions));
                return Ok(_XmlResult);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = _ApiError.GetApiError(ObjectName, e.Message) });
            }

        }

    }
}
