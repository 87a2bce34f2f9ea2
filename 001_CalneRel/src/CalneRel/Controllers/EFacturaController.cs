using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.Annotations;
using ApiObjects;

namespace ApiControllers
{
    /// <summary>
    /// Endpoints that send e-invoices and control the EFactura service. All are hidden from Swagger
    /// and require authorization, and each request builds its own EFactura.
    /// </summary>
    [ApiController]
    public class EFacturaController : ControllerBase
    {
        private readonly IConfiguration _iconfiguration;

        private readonly IOptions<DatabaseOptions> _dbOptions;

        // Creamos la variable para obtener 
        private ApiError _ApiError;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="iconfiguration" >Inyección de la interface de configuración</param>
        public EFacturaController(IConfiguration iconfiguration, IOptions<DatabaseOptions> dbOptions)
        {
            _iconfiguration = iconfiguration;
            _dbOptions = dbOptions;
            // Inicializamos el buffer interno de errores
            _ApiError = new ApiError();
        }

        /// <summary>
        /// Enviar la facturae
        /// </summary>
        [HttpPost]
        [SwaggerResponse(400, "Error de comunicación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        [Route("api/[controller]/EnviarEFactura")]
        public async Task<ActionResult> EnviarEFactura([FromBody] EFacturaParams EFacturaParams = null)
        {
            // Success answers true. A failed Resultado and any exception both become 400 with the
            // message. The body may be null and is passed on unchecked.
            try
            {
                // Inicializamos el centro de datos que viene de la logica de login
                EFactura wsEFactura = new EFactura(_iconfiguration, _dbOptions);

                // Llamamos a la funcion 
                EFacturaResultado Resultado = await wsEFactura.DameEnviarEFactura(EFacturaParams);

                // Analizamos los resultados
                if (!Resultado.OK)
                {
                    // El resultado es incorrecto
                    return BadRequest(new ApiConstructorRespuesta<string>(Resultado.MensajeError));
                }

                // Devolvemos el resultado
                return Ok(true);
            }
            catch (Exception e)
            {
                return BadRequest(new ApiConstructorRespuesta<string>(e.Message));
            }
        }

        /// <summary>
        /// Obtener el estado del servicio de EFactura
        /// </summary>
        [HttpPost]
        [SwaggerResponse(400, "Error de comunicación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        [Route("api/[controller]/EstadoServicioEFactura")]
        public async Task<ActionResult> EstadoServicioEFactura([FromBody] EFacturaParams EFacturaParams = null)
        {
            // Resultado.OK here means the service is running. The start, stop and restart
            // endpoints rely on that meaning.
            try
            {
                // Inicializamos el centro de datos que viene de la logica de login
                EFactura wsEFactura = new EFactura(_iconfiguration, _dbOptions);

                // Llamamos a la funcion 
                EFacturaResultado Resultado = await wsEFactura.DameEstadoServicioEFactura(EFacturaParams);

                // Analizamos los resultados
                if (!Resultado.OK)
                {
                    // El resultado es incorrecto
                    return BadRequest(new ApiConstructorRespuesta<string>(Resultado.MensajeError));
                }

                // Devolvemos el resultado
                return Ok(true);
            }
            catch (Exception e)
            {
                return BadRequest(new ApiConstructorRespuesta<string>(e.Message));
            }
        }

        /// <summary>
        /// Arrancar el servicio de EFactura
        /// </summary>
        [HttpPost]
        [SwaggerResponse(400, "Error de comunicación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        [Route("api/[controller]/ArrancarServicioEFactura")]
        public async Task<ActionResult> ArrancarServicioEFactura([FromBody] EFacturaParams EFacturaParams = null)
        {
            // The start is attempted on any non-OK status, whether the service is stopped or the
            // status could not be obtained. A running service gives 400, not success.
            // ServidorServicioNombre names the service to start.
            try
            {
                // Inicializamos el centro de datos que viene de la logica de login
                EFactura wsEFactura = new EFactura(_iconfiguration, _dbOptions);

                // Comprobamos si está ejecutándose
                EFacturaResultado Resultado = await wsEFactura.DameEstadoServicioEFactura(EFacturaParams);

                // Analizamos los resultados
                if (Resultado.OK)
                {
                    // El servicio ya está ejecutándose
                    return BadRequest(new ApiConstructorRespuesta<string>("El servicio ya está ejecutándose."));
                }

                // Arrancar el servicio
                ApiUtilities.Util.ServiceStart(EFacturaParams.ServidorServicioNombre);

                // Devolvemos el resultado
                return Ok(true);
            }
            catch (Exception e)
            {
                return BadRequest(new ApiConstructorRespuesta<string>(e.Message));
            }
        }

        /// <summary>
        /// Detener el servicio de EFactura
        /// </summary>
        [HttpPost]
        [SwaggerResponse(400, "Error de comunicación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        [Route("api/[controller]/DetenerServicioEFactura")]
        public async Task<ActionResult> DetenerServicioEFactura([FromBody] EFacturaParams EFacturaParams = null)
        {
            // The stop is attempted only when the status is OK. Otherwise the endpoint answers 400
            // without touching the service.
            try
            {
                // Inicializamos el centro de datos que viene de la logica de login
                EFactura wsEFactura = new EFactura(_iconfiguration, _dbOptions);

                // Comprobamos si está ejecutándose
                EFacturaResultado Resultado = await wsEFactura.DameEstadoServicioEFactura(EFacturaParams);

                // Analizamos los resultados
                if (!Resultado.OK)
                {
                    // El servicio no está ejecutándose
                    return BadRequest(new ApiConstructorRespuesta<string>("El servicio no está ejecutándose."));
                }

                // Detenemos el servicio
                ApiUtilities.Util.ServiceStop(EFacturaParams.ServidorServicioNombre);

                // Devolvemos el resultado
                return Ok(true);
            }
            catch (Exception e)
            {
                return BadRequest(new ApiConstructorRespuesta<string>(e.Message));
            }
        }

        /// <summary>
        /// Reiniciar el servicio de EFactura
        /// </summary>
        [HttpPost]
        [SwaggerResponse(400, "Error de comunicación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        [Route("api/[controller]/ReiniciarServicioEFactura")]
        public async Task<ActionResult> ReiniciarServicioEFactura([FromBody] EFacturaParams EFacturaParams = null)
        {
            // Stops only if the service is running, then always starts it, so on a stopped service
            // this just starts it. If ServiceStop throws, no start is attempted.
            try
            {
                // Inicializamos el centro de datos que viene de la logica de login
                EFactura wsEFactura = new EFactura(_iconfiguration, _dbOptions);

                // Comprobamos si está ejecutándose
                EFacturaResultado Resultado = await wsEFactura.DameEstadoServicioEFactura(EFacturaParams);

                // Analizamos los resultados
                if (Resultado.OK)
                {
                    // Detenemos el servicio
                    ApiUtilities.Util.ServiceStop(EFacturaParams.ServidorServicioNombre);
                }

                // Arrancar el servicio
                ApiUtilities.Util.ServiceStart(EFacturaParams.ServidorServicioNombre);

                // Devolvemos el resultado
                return Ok(true);
            }
            catch (Exception e)
            {
                return BadRequest(new ApiConstructorRespuesta<string>(e.Message));
            }
        }

        /// <summary>
        /// Obtener los certificados
        /// </summary>
        [HttpPost]
        [SwaggerResponse(400, "Error de comunicación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        [Route("api/[controller]/CertificadosLocales")]
        public async Task<ActionResult> CertificadosLocales()
        {
            // Takes no body. On success it returns the StoredCertificates list instead of true.
            try
            {
                // Inicializamos el centro de datos que viene de la logica de login
                EFactura wsEFactura = new EFactura(_iconfiguration, _dbOptions);

                // Llamamos a la funcion 
                StoredCertificateListResultado Resultado = await wsEFactura.DameCertificadosLocales();

                // Analizamos los resultados
                if (!Resultado.OK)
                {
                    // El resultado es incorrecto
                    return BadRequest(new ApiConstructorRespuesta<string>(Resultado.MensajeError));
                }

                // Devolvemos el resultado
                return Ok(Resultado.StoredCertificates);
            }
            catch (Exception e)
            {
                return BadRequest(new ApiConstructorRespuesta<string>(e.Message));
            }
        }

        /// <summary>
        /// Obtener la frecuencia de EFactura
        /// </summary>
        [HttpPost]
        [SwaggerResponse(400, "Error de comunicación")]
        [SwaggerResponse(200, "Ejecución Correcta")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [Authorize]
        [Route("api/[controller]/FrecuenciaEFactura")]
        public async Task<ActionResult> FrecuenciaEFactura([FromBody] EFacturaParams EFacturaParams = null)
        {
            // On success it returns Resultado.Mensaje as the payload instead of true.
            try
            {
                // Inicializamos el centro de datos que viene de la logica de login
                EFactura wsEFactura = new EFactura(_iconfiguration, _dbOptions);

                // Llamamos a la funcion 
                EFacturaResultado Resultado = await wsEFactura.DameFrecuenciaEFactura(EFacturaParams);

                // Analizamos los resultados
                if (!Resultado.OK)
                {
                    // El resultado es incorrecto
                    return BadRequest(new ApiConstructorRespuesta<string>(Resultado.MensajeError));
                }

                // Devolvemos el resultado
                return Ok(Resultado.Mensaje);
            }
            catch (Exception e)
            {
                return BadRequest(new ApiConstructorRespuesta<string>(e.Message));
            }
        }
    }
}
