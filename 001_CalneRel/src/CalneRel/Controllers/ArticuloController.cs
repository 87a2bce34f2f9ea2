/*
 * Serves article images in two ways, both building a new Articulo from configuration and database
 * options on each request. An authenticated endpoint returns the image as a base64 data URI
 * string. An endpoint without [Authorize], reachable under two routes, streams the image file from
 * disk.
 */
using ApiObjects;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.Annotations;

namespace ApiControllers
{
    [ApiController]
    public class ArticuloController : ControllerBase
    {
        private readonly IOptions<DatabaseOptions> _dbOptions;
        private readonly IConfiguration _iconfiguration;

        public ArticuloController(IConfiguration iconfiguration, IOptions<DatabaseOptions> dbOptions)
        {
            _iconfiguration = iconfiguration;
            _dbOptions = dbOptions;
        }

        [Route("api/[controller]/Imagen")]
        [HttpGet]
        [SwaggerOperation(Summary = "Imagen", Description = "Obtiene la foto asociada al artículo")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        public async Task<string> Imagen([FromQuery] string articulo = null)
        {
            try
            {
                var objArticulo = new Articulo(_iconfiguration, _dbOptions);
                var photoBase64 = await objArticulo.GetImageBase64(articulo);
                // A non-blank payload gets a PNG data URI prefix, so "abc" becomes
                // "data:image/png;base64,abc". A null or blank payload returns null, which ASP.NET
                // Core sends as 204 No Content by default.
                if (!string.IsNullOrWhiteSpace(photoBase64))
                    return "data:image/png;base64," + photoBase64;
                else
                    return null;
            }
            catch (Exception ex)
            {
                // Failures do not set an error status here: the exception message is returned as
                // the string body with 200.
                return ex.Message;
            }
        }

        /// <summary>
        /// The second route makes the same action answer under the TPV path, and with no
        /// [Authorize] both routes work without a token.
        /// </summary>
        [Route("api/[controller]/Imagen/{Id}")]
        [Route("api/TPV/Imagen/{Id}")]
        [HttpGet]
        [SwaggerOperation(Summary = "Imagen", Description = "Obtiene la foto del artículo")]
        [SwaggerResponse(404, "Imagen no encontrada")]
        [SwaggerResponse(200, "Imagen encontrada")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult ImagenId(string Id)
        {
            try
            {
                if (string.IsNullOrEmpty(Id)) throw new Exception("El id es obligatorio");
                var objArticulo = new Articulo(_iconfiguration, _dbOptions);
                // RutaFoto must give a rooted path for PhysicalFile, and the content type is
                // always image/jpeg. A missing file only fails when the result is executed,
                // outside this try, while exceptions before that point, such as the empty-id
                // check, become 404 with the message.
                return PhysicalFile(objArticulo.RutaFoto(Id), "image/jpeg");
            }
            catch (Exception ex)
            {
                return NotFound(new { Message = ex.Message });
            }
        }
    }    
}
