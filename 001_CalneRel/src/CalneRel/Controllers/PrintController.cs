using ApiObjects;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System;
using System.Threading.Tasks;


namespace ApiControllers
{

    /// <summary>
    /// Every action requires a token. Failures are wrapped in ApiConstructorRespuesta&lt;string&gt;
    /// and returned as 400.
    /// </summary>
    [ApiController]
    public class PrintController : ControllerBase
    {

        private readonly IConfiguration _iconfiguration;
        // Creamos la variable para logearnos en la base de datos
        private readonly IOptions<DatabaseOptions> _dbOptions;

        // Creamos la variable para obtener 
        private ApiError _ApiError;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="iconfiguration" >Inyección de la interface de configuración</param>
        public PrintController(IConfiguration iconfiguration, IOptions<DatabaseOptions> dbOptions)
        {
            _iconfiguration = iconfiguration;
            _dbOptions = dbOptions;
            // Inicializamos el buffer interno de errores
            _ApiError = new ApiError();
        }

        /// <summary>
        /// Permite obtner el fichero PDF de un informe CrystalReports
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/[controller]/ImprimirDocumento")]
        public async Task<ActionResult> ImprimirDocumento([FromBody] PrintParams PrintParm = null)
        {
            // File disposes the PDF stream after writing it. The download name keeps only the
            // file-name part of print.ReportName, which is read after PrintReportToPDF has run.
            try
            {
                // Genero el objeto
                Print print = new Print(_iconfiguration, _dbOptions);

                // Obtengo el stream para imprimir
                System.IO.Stream stream = await print.PrintReportToPDF(PrintParm);

                // Devuelvo el fichero
                return File(stream, "application/pdf", System.IO.Path.GetFileName(print.ReportName));

            }
            catch (Exception e)
            {
                // Indico el error en la cabecera de la respuesta
                return BadRequest(new ApiConstructorRespuesta<string>(e.Message));

            }
        }

        /// <summary>
        /// Permite obtner el fichero PDF ImprimirAccion de un informe e imprimirlo
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/[controller]/ServicioImpresionImprimir")]
        public async Task<ActionResult> ServicioImpresionImprimir([FromBody] JSONCrystalReport parametros = null)
        {
            // A missing body leaves parametros null, so reading Accion throws and ends as a 400.
            // Each service endpoint accepts only its own action, even though all three call the
            // same PrintServicio.
            try
            {
                // Compruebo los parámetros
                if (parametros.Accion != JSONCrystalReportAction.CRImprimir)
                {
                    throw new Exception("Parámetro de accion del servicio incorrecto.");
                }

                // Genero el objeto
                Print print = new Print(_iconfiguration, _dbOptions);

                // Obtengo el resultado de la impresión
                CrystalResultadoImpresion Resultado = await print.PrintServicio(parametros);

                // Chequeo el resultado
                if (!Resultado.OK)
                {
                    // A failed result is returned as 400 with MensajeError, while exceptions carry
                    // their own message. On success printing returns only true, with no file.
                    return BadRequest(new ApiConstructorRespuesta<string>(Resultado.MensajeError));
                }
              
                // Devuelvo el resultado
                return Ok(true);
            }
            catch (Exception e)
            {
                // Indico el error en la cabecera de la respuesta
                return BadRequest(new ApiConstructorRespuesta<string>(e.Message));

            }
        }

        /// <summary>
        /// Permite obtner el fichero PDF Exportar de un informe
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/[controller]/ServicioImpresionExportar")]
        public async Task<ActionResult> ServicioImpresionExportar([FromBody] JSONCrystalReport parametros = null)
        {
            // Only CRExportar is accepted here. A null body fails on Accion just as in
            // ServicioImpresionImprimir.
            try
            {
                // Compruebo los parámetros
                if (parametros.Accion != JSONCrystalReportAction.CRExportar)
                {
                    throw new Exception("Parámetro de accion del servicio incorrecto.");
                }

                // Genero el objeto
                Print print = new Print(_iconfiguration, _dbOptions);

                // Obtengo el resultado de la impresión
                CrystalResultadoImpresion Resultado = await print.PrintServicio(parametros);

                // Chequeo el resultado
                if (!Resultado.OK)
                {
                    return BadRequest(new ApiConstructorRespuesta<string>(Resultado.MensajeError));
                }

                // The exported bytes always download as export.pdf with a PDF content type,
                // whatever report was run.
                return File(Resultado.FicheroExportado, "application/pdf", "export.pdf");

            }
            catch (Exception e)
            {
                // Indico el error en la cabecera de la respuesta
                return BadRequest(new ApiConstructorRespuesta<string>(e.Message));

            }
        }

        /// <summary>
        /// Permite obtner la información de un informe
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/[controller]/ServicioImpresionInformar")]
        public async Task<ActionResult> ServicioImpresionInformar([FromBody] JSONCrystalReport parametros = null)
        {
            // Only CRObtenerDatos is accepted here. On success the body is InformacionReport
            // instead of a file.
            try
            {
                // Compruebo los parámetros
                if (parametros.Accion != JSONCrystalReportAction.CRObtenerDatos)
                {
                    throw new Exception("Parámetro de accion del servicio incorrecto.");
                }

                // Genero el objeto
                Print print = new Print(_iconfiguration, _dbOptions);

                // Obtengo el resultado de la impresión
                CrystalResultadoImpresion Resultado = await print.PrintServicio(parametros);

                // Chequeo el resultado
                if (!Resultado.OK)
                {
                    return BadRequest(new ApiConstructorRespuesta<string>(Resultado.MensajeError));
                }

                // Devuelvo el resultado
                return Ok(Resultado.InformacionReport);
            }
            catch (Exception e)
            {
                // Indico el error en la cabecera de la respuesta
                return BadRequest(new ApiConstructorRespuesta<string>(e.Message));

            }
        }

        /// <summary>
        /// Permite obtner el objeto de informes CrystalReports
        /// </summary>
        [HttpPost]
        [Authorize]
        [Route("api/[controller]/ObtenerInformesObjeto")]
        public IActionResult ObtenerInformesObjeto([FromBody] ListadosParams lisParm = null)
        {
            // A null body is handed to GetObjectReports as it is.
            try
            {
                // Creo el objeto donde almacenaré los informes
                System.Xml.XmlDocument vRetorno;

                // Genero el objeto
                Print print = new Print(_iconfiguration, _dbOptions);

                // Obtengo los informes
                vRetorno = print.GetObjectReports(lisParm);

                // Devuelve el contenido del objeto
                return Ok(vRetorno);
            }
            catch (Exception e)
            {
                // There is no result check here, so every failure reaching the client comes from
                // an exception.
                return BadRequest(new ApiConstructorRespuesta<string>(e.Message));

            }
        }

    }

}
