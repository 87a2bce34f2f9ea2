/*
 * Runs the process behind a named entity for POST, PUT and DELETE on one route, handing the
 * request's verb to ObjectProcess. The JSON body is flattened into a list of named parameters: a
 * Datos property becomes one XML message-group parameter, a value of OUTPUT marks an output
 * parameter, and any other property is passed as its text. The user, application and session for
 * the Connection are read from the token claims. Errors come back as 400 with an ApiError message.
 */
using ApiObjects;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Claims;
using System.Xml;



namespace ApiControllers
{
    [Produces("application/json")]
    [ApiController]
    public class ObjectController : ControllerBase
    {
        private readonly IOptions<DatabaseOptions> _dbOptions;
        private readonly IConfiguration _iconfiguration;
        private readonly ILogger<ObjectController> _logger;
        private ApiError _ApiError;
        private readonly bool _isDebug;

        public ObjectController(IOptions<DatabaseOptions> dbOptions, ILogger<ObjectController> logger, IConfiguration iconfiguration)
        {
            _dbOptions = dbOptions;
            _ApiError = new ApiError();
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _iconfiguration = iconfiguration;
            // Debug logging is on only when Serilog:ManualLog parses as true; a missing or
            // unparsable setting leaves it off.
            if (!bool.TryParse(_iconfiguration["Serilog:ManualLog"], out _isDebug))
            {
                _isDebug = false;
            }
        }
        /// <summary>
        /// Llamada genérica a un procedimiento almacenado asociado a una entidad
        /// </summary>
        /// <remarks>
        /// Ejecuta el proceso asociado a la entidad para los métodos definidos
        /// </remarks>
        /// <returns>El resultado devuelto por el Stored del Objeto</returns>
        /// <response code="400">Validation error</response> 
        /// <response code="200">Ejecución correcta</response>       
        [HttpPost]
        [HttpPut]
        [HttpDelete]
        [Authorize]
        [Route("api/[controller]/{ObjectName}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult ObjectAction(String ObjectName, [FromBody] JObject ProcessParams = null)
        {
            try
            {

                ExecParams Params = new ExecParams();
                Params.Parameters = new List<ParameterElement>();

                ApiProcess _process = new ApiProcess(_dbOptions, _iconfiguration);
                // With no body, Params keeps an empty parameter list and the process still runs.
                if (ProcessParams != null)
                {
                    foreach (JProperty prop in ProcessParams.Properties())
                    {
                        // En caso de tratarse de una agrupación de mensajes hay que crear el xml de los mensajes según el formato
                        if (prop.Name == "Datos")
                        {
                            // Crear el objeto XML de los mensajes
                            XmlDocument XMLMessages = JsonConvert.DeserializeXmlNode(prop.Value.ToString(), "Message");

                            // Gives each message an order attribute that counts up within a run of
                            // adjacent children with the same inner text and restarts at 1 when
                            // the text changes. For children with texts A, A, B the orders are 1,
                            // 2, 1. An equal text that is not adjacent starts a new run at 1.
                            Int32 Contador = 1;
                            String Cadena = "";
                            foreach (XmlNode nodoHijo in XMLMessages.DocumentElement.ChildNodes)
                            {
                                if (Cadena != nodoHijo.InnerText)
                                {
                                    Contador = 1;
                                }
                                Cadena = nodoHijo.InnerText;

                                XmlAttribute _xa = XMLMessages.CreateAttribute("order");
                                _xa.Value = Contador.ToString();
                                nodoHijo.Attributes.Append(_xa);
                                Contador++;
                            }

                            XmlDocument XMLMessagesFinal = new XmlDocument();
                            XmlElement XMLMessagesRoot = XMLMessagesFinal.CreateElement("MessageGroup");

                            XMLMessagesFinal.AppendChild(XMLMessagesRoot);
                            // The deserialized document's InnerXml includes its Message root, so
                            // the result is <MessageGroup><Message>…</Message></MessageGroup>. It
                            // is passed as a single MensajeXML parameter, and no Datos parameter
                            // is added.
                            XMLMessagesRoot.InnerXml = XMLMessages.InnerXml;

                            ParameterElement _par = new ParameterElement();
                            _par.Name = "MensajeXML";
                            _par.Parameter = XMLMessagesFinal.InnerXml;
                            Params.Parameters.Add(_par);
                        }
                        else
                        {
                            ParameterElement _par = new ParameterElement();
                            _par.Name = prop.Name;
                            // A value of exactly OUTPUT becomes a null parameter of type OUTPUT.
                            // Any other value, including a nested object, is passed as the text
                            // JToken.ToString produces.
                            _par.Parameter = ((prop.Value.ToString() == "OUTPUT") ? null : prop.Value.ToString());

                            if (prop.Value.ToString() == "OUTPUT")
                            {
                                _par.Type = "OUTPUT";
                            }
                            Params.Parameters.Add(_par);
                        }


                    }
                }

                if (_isDebug)
                {
                    _logger.LogWarning("{ObjectName} {HoraInicio} {Params}", ObjectName, DateTime.Now.ToString(new CultureInfo("es-ES")), JsonConvert.SerializeObject(ProcessParams));
                }

                // These claim names match the ones written by the login endpoints. A missing
                // IdDocSesion claim gives null, which Convert.ToInt32 turns into 0.
                String UserName = User.FindFirst(c => c.Type == "User")?.Value;
                Int32 IdDocSesion = Convert.ToInt32(User.FindFirst(c => c.Type == "IdDocSesion")?.Value);
                String ApplicationId = User.FindFirst(c => c.Type == "ApplicationId")?.Value;

                // Only POST, PUT and DELETE reach this action, so the method passed here is one of
                // those three, alongside the entity name.
                XmlDocument XmlResult = _process.ObjectProcess(ObjectName, HttpContext.Request.Method, Params, new Connection(UserName, ApplicationId, IdDocSesion, _dbOptions));
                return Ok(XmlResult);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = _ApiError.GetApiError(ObjectName, e.Message) });
            }
        }
    }
}
