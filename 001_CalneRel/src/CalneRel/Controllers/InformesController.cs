/*
 * Converts an HTML report posted in the request into PDF. The DataReport's html, orientation,
 * format and header are copied into an Informe, and the awaited result of its convertPDF becomes
 * the 200 body. Any exception becomes a 400 whose body is only the exception message.
 */
using ApiObjects;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;



namespace ApiControllers
{
    [ApiController]
    public class InformesController : Controller
    {
        public InformesController()
        {
        }


        /// <summary>
        /// Convierte un informe a PDF
        /// </summary>
        /// <returns>El informe en PDF</returns>
        /// <response code="200">Ejecución Correcta</response>
        /// <response code="400">Error de validación</response>       
        [HttpPost]
        [Route("api/informes/convertirPDF")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> convertirPDF(DataReport data)
        {
            try {
                return Ok(await (new Informe { _html = data.html, _orientation = data.orientation, _format = data.format, _header = data.header}).convertPDF());
            }
            catch(Exception e) {
                return BadRequest(e.Message);
            }

        }

    }
}
