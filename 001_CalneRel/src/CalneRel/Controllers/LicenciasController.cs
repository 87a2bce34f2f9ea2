using ApiObjects;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.Annotations;
using System;


namespace ApiControllers
{

    [ApiController]
    public class LicenciasController : ControllerBase
    {
        private readonly IOptions<DatabaseOptions> _dbOptions;

        public LicenciasController(IOptions<DatabaseOptions> dbOptions)
        {
            _dbOptions = dbOptions;
        }

        /// <summary>
        /// Valida la licencia del usuario recibido por parámetro para una aplicación concreta
        /// </summary>
        /// <remarks>
        /// Valida la licencia para la aplicación y usuario recibido.
        /// </remarks>
        /// <returns>Código 200 y mensaje de "Licencia válida"</returns>
        /// <response code="200">Licencia válida</response>
        /// <response code="400">Licencia no válida</response>        
        [HttpPost]
        [Route("api/[controller]/validar")]
        [SwaggerOperation(Summary = "Validar", Description = "Valida la licencia de la aplicación y usuario recibido.")]
        [SwaggerResponse(200, "Licencia válida")]
        [SwaggerResponse(400, "Licencia no válida")]
        public IActionResult ValidarLicencia([FromBody] LicenciaParams Params)
        {
            try
            {
                // Validación de la licencia de la aplicacion y el usuario
                Licencia _Licencia = new Licencia(Params.ApplicationId);

                // A missing ValidaUsuario counts as true, so only an explicit false skips the user
                // checks and leaves just the application licence built above.
                if (!Params.ValidaUsuario.HasValue || Params.ValidaUsuario.Value)
                {
                    _Licencia.CheckUsuario(Params.username);
                    _Licencia.CheckUsuariosAplicacion();
                }

                return Ok(new { message = "Licencia válida" });
            }
            catch (Exception e)
            {
                // Any exception, including one from the Licencia constructor or a null body,
                // becomes a 400 carrying the exception's message, so a failed check is reported
                // only by throwing.
                return BadRequest(new { message = e.Message });
            }

        }

    }
}
