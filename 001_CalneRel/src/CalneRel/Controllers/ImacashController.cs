/*
 * Exposes the endpoints an IMACASH client calls: a login that issues a 60-day JWT for the fixed
 * application id, a logout for the session named in the caller's claims, reads for users, counters
 * and transactions, a transaction update, and a generic PUT that runs a named process. Each data
 * endpoint opens a Connection, runs a stored procedure with either no parameters or an XML
 * document, and returns the resulting XmlDocument as the 200 body. Every action catches exceptions
 * and answers 400, except that the generic PUT maps a ProcException to the status that exception
 * carries.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Xml;
using Microsoft.AspNetCore.Authorization;
using ApiObjects;
using CalneRel.Exceptions;
using static ApiObjects.Imacash;
using Newtonsoft.Json.Linq;
using Swashbuckle.AspNetCore.Annotations;

namespace ApiControllers
{
    /// <summary>
    /// Impersonar is resolved from dependency injection as a filter, and ValidaLicenciaModulo is
    /// applied to every action in this controller, so both run before the actions below.
    /// </summary>
    [ServiceFilter(typeof(ApiFilters.Impersonar))]
    [ApiController]
    [ApiFilters.ValidaLicenciaModulo]
    public class ImacashController : ControllerBase
    {
        private readonly IOptions<DatabaseOptions> _dbOptions;
        /// <summary>
        /// The data endpoints pass this context to Connection, and the generic PUT reads the user,
        /// application and session from it.
        /// </summary>
        private readonly DatabaseContext _dbContext;
        private readonly IConfiguration _iconfiguration;
        private ApiError _ApiError;
        /// <summary>
        /// Fixed application id used for both the licence object and the user login, so IMACASH
        /// callers never send an application id of their own, unlike the token endpoint in
        /// ComunicacionController.
        /// </summary>
        private const String IdAplicacion = "IMACASH";

        public ImacashController(IConfiguration iconfiguration, IOptions<DatabaseOptions> dbOptions, DatabaseContext dbContext)
        {
            _iconfiguration = iconfiguration;
            _dbOptions = dbOptions;
            _ApiError = new ApiError();
            _dbContext = dbContext;
        }

        /// <summary>
        /// Login a través de la API
        /// </summary>
        /// <remarks>
        /// Obtención del Token necesario para las llamadas de IMACASH a la API.
        /// </remarks>
        /// <returns>Token</returns>
        /// <response code="200">Token created</response>
        /// <response code="400">Validation error</response> 
        [HttpPost]
        [Route("api/[controller]/login")]
        [SwaggerOperation(Summary = "Obtener Token", Description = "Obtención del Token necesario para las llamadas de IMACASH a la API.")]
        [SwaggerResponse(200, "Token created", typeof(JwtSecurityToken))]
        [SwaggerResponse(400, "Validation error")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult Login([FromBody] TokenImacashParams Params)
        {
            try
            {

                // Validación de la licencia de la aplicacion y el usuario
                Licencia _Licencia = new Licencia(IdAplicacion);

                // User object
                User _User = new User(Params.username, Params.password, IdAplicacion, Params.equipo, _dbOptions);

                // Login
                _User.Login();

                if (_User == null)
                {
                    throw new Exception("Error estableciendo la sesión. Verifique usuario y contraseña.");
                }

                // Build claims array
                Claim[] claims = new[]
                {
                    new Claim("User",  _User.UserName),
                    new Claim("ApplicationId",  _User.ApplicationID.ToString()),
                    new Claim("Equipo",  _User.Equipo.ToString()),
                    new Claim("IdEmpleado",  _User.IdEmpleado.ToString()),
                    new Claim("IdDocSesion",  _User.IdDocSesion.ToString()),
                };

                // Uses the same issuer, audience, 60-day lifetime and HMAC-SHA256 key settings as
                // ComunicacionController, and the same claim names, so tokens from either endpoint
                // validate the same way.
                var jwtToken = new JwtSecurityToken(
                issuer: _iconfiguration["hosturl"],
                audience: _iconfiguration["ApiAuth:Audience"],
                claims,
                expires: DateTime.UtcNow.AddDays(60),
                notBefore: DateTime.UtcNow,
                signingCredentials: new SigningCredentials
                    (new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_iconfiguration["ApiAuth:SigningKey"])), SecurityAlgorithms.HmacSha256)
                );

                // Only the token string is returned here, without the user and communication data
                // that ComunicacionController adds to its response.
                return Ok(new
                {
                    token = new JwtSecurityTokenHandler().WriteToken(jwtToken)
                });
            }
            catch (Exception e)
            {
                // Login errors return the raw exception message instead of the ApiError text the
                // logout uses.
                return BadRequest(new { message = e.Message });
            }

        }

        /// <summary>
        /// Logout a través de la API
        /// </summary>
        /// <remarks>
        /// Logout usuario.
        /// </remarks>
        /// <response code="200">Logout OK</response>
        /// <response code="400">Validation error</response> 
        [HttpDelete]
        [Route("api/[controller]/logout")]
        [SwaggerOperation(Summary = "Logout", Description = "Logout de usuario")]
        [SwaggerResponse(200, "Logout OK")]
        [SwaggerResponse(400, "Error de validación")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult Delete()
        {
            try
            {
                // User object
                User _User = new User(_dbOptions);

                // The employee id and application id come from the request's claims. If IdEmpleado
                // is absent, FindFirst yields null and Convert.ToInt32(null) gives 0; a missing
                // ApplicationId is passed on as null.
                _User.LogoutTPV(Convert.ToInt32(User.FindFirst(c => c.Type == "IdEmpleado")?.Value),
                        User.FindFirst(c => c.Type == "ApplicationId")?.Value);

                return Ok(new { estado = "OK", message = "Hasta pronto." });
            }
            catch (Exception e)
            {
                // Logout failures are reported through ApiError under the name "Token".
                return BadRequest(new { message = _ApiError.GetApiError("Token", e.Message) });
            }
        }


        /// <summary>
        /// Devuelve los usuarios
        /// </summary>
        /// <returns>El listado de usuarios activos</returns>
        /// <response code="200">Ejecución Correcta</response>
        /// <response code="400">Error de validación</response>  
        [Authorize]
        [HttpGet]
        [Route("api/[controller]/usuarios")]
        [SwaggerOperation(Summary = "Usuarios", Description = "Obtiene usuarios para IMACASH")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [SwaggerResponse(400, "Error de validación")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult Usuarios()
        {
            try
            {
                Connection _connection = new Connection(_dbOptions, _dbContext);
                // pTPV_IMACASH_Usuarios takes no parameters, so null is passed in place of a
                // parameter document; Ok serializes the returned XmlDocument as the body.
                XmlDocument Datos = _connection.ExecProc("pTPV_IMACASH_Usuarios", null);
                return Ok(Datos);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }

        }

        /// <summary>
        /// Devuelve los mostradores
        /// </summary>
        /// <returns>El listado de mostradores activos</returns>
        /// <response code="200">Ejecución Correcta</response>
        /// <response code="400">Error de validación</response>  
        [Authorize]
        [HttpGet]
        [Route("api/[controller]/mostradores")]
        [SwaggerOperation(Summary = "Mostradores", Description = "Obtiene mostradores para IMACASH")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [SwaggerResponse(400, "Error de validación")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult Mostradores()
        {
            try
            {
                Connection _connection = new Connection(_dbOptions, _dbContext);
                // Same pattern as Usuarios: a procedure with no parameters, whose XML result is
                // returned unchanged.
                XmlDocument Datos = _connection.ExecProc("pTPV_IMACASH_Mostradores", null);
                return Ok(Datos);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        /// <summary>
        /// Devuelve las transacciones
        /// </summary>
        /// <returns>El listado de transacciones generadas en la fecha indicada por parámetro o en la fecha actual si no se ha indicado fecha</returns>
        /// <response code="200">Ejecución Correcta</response>
        /// <response code="400">Error de validación</response>  
        [Authorize]
        [HttpGet]
        [Route("api/[controller]/transacciones")]
        [SwaggerOperation(Summary = "Transacciones", Description = "Obtiene transacciones para IMACASH")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [SwaggerResponse(400, "Error de validación")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult Transacciones([FromQuery] DateTime? date)
        {
            try
            {
                Connection _connection = new Connection(_dbOptions, _dbContext);
                XmlDocument Params = new XmlDocument();
                // Builds <data><fecha>…</fecha></data>. When date has a value it is boxed and
                // formatted with the server's current culture. When date is null, DBNull.Value is
                // formatted instead, and its ToString leaves the fecha element empty. The date
                // text the procedure receives therefore depends on the server culture.
                Params.LoadXml(string.Format("<data><fecha>{0}</fecha></data>", (date.HasValue) ? date : DBNull.Value));
                XmlDocument Datos = _connection.ExecProc("pTPV_IMACASH_Transacciones", Params);
                return Ok(Datos);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }

        }

        /// <summary>
        /// Actualiza los datos de una transacción
        /// </summary>
        /// <returns>Los datos de retorno del stored</returns>
        /// <response code="200">Ejecución Correcta</response>
        /// <response code="400">Error de validación</response>  
        [Authorize]
        [HttpPut]
        [Route("api/[controller]/transaccion")]
        [SwaggerOperation(Summary = "Actualiza Transacción", Description = "Actualiza el estado de una transacción y los datos específicos de IMACASH")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [SwaggerResponse(400, "Error de validación")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult Transaccion([FromBody] TransaccionImacashParams Params)
        {
            try
            {
                Connection _connection = new Connection(_dbOptions, _dbContext);
                Imacash _imacash = new Imacash(_dbOptions);
                // SerializeClass turns the request body into the XML document passed to the update
                // procedure, and that procedure's result is returned as it comes back.
                XmlDocument _body = _imacash.SerializeClass(Params);
                XmlDocument Datos = _connection.ExecProc("pTPV_IMACASH_Transaccion_Actualizar", _body);
                return Ok(Datos);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        /// <summary>
        /// Ejecuta un proceso PUT
        /// </summary>
        /// <returns>El resultado devuelto por el Stored del Objeto</returns>
        /// <response code="200">Ejecución Correcta</response>
        /// <response code="400">Error de validación</response>        
        /// <response code="404">Proceso no encontrado</response> 
        [Authorize]
        [HttpPut]
        [Route("api/TPV/[controller]/{ProcessName}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [ServiceFilter(typeof(ApiFilters.ValidaSesionPrincipal))]
        public IActionResult Put(String ProcessName, [FromBody] JObject ProcessParams = null)
        {
            try
            {
                ApiProcess _process = new ApiProcess(_dbOptions, _iconfiguration);
                // Unlike the other data endpoints, this Connection is built from the user,
                // application and session held in _dbContext rather than from token claims.
                // ExecProcess receives ProcessName and the raw JSON body as its parameters.
                XmlDocument XmlResult = _process.ExecProcess(ProcessName, ProcessParams, new Connection(_dbContext.UsuarioContexto, _dbContext.IdAplicacion, _dbContext.IdDocSesion, _dbOptions));
                return Ok(XmlResult);
            }
            catch (ProcException e)
            {
                // ProcException carries its own status in HTTPState, so the response code comes
                // from the process instead of being fixed at 400. Any other exception falls
                // through to the 400 branch.
                return StatusCode(e.HTTPState, new { message = _ApiError.GetApiError(ProcessName, e.Message) });
            }
            catch (Exception e)
            {
                return BadRequest(new { message = _ApiError.GetApiError(ProcessName, e.Message) });
            }
        }

    }
}
