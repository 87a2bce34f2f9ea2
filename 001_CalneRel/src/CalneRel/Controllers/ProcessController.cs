/*
 * Exposes one authorized PUT endpoint that runs a named process with a JSON body and returns the
 * process's XmlDocument. It builds the Connection from the user, application and session claims in
 * the token. A ProcException answers with its HTTPState and any other exception with 400, and both
 * carry the process name as Origen and the exception message.
 */
using ApiObjects;
using CalneRel.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System.Xml;

namespace ApiControllers
{
    [ApiController]
    public class ProcessController : ControllerBase
    {
        private readonly IOptions<DatabaseOptions> _dbOptions;
        private readonly IConfiguration _iconfiguration;
        private ApiError _ApiError;

        public ProcessController(IConfiguration iconfiguration, IOptions<DatabaseOptions> dbOptions)
        {
            _iconfiguration = iconfiguration;
            _dbOptions = dbOptions;
            _ApiError = new ApiError();
        }

        /// <summary>
        /// Ejecuta un proceso PUT publicado en API_EXEC
        /// </summary>
        [Authorize]
        [HttpPut]
        [Route("api/[controller]/{Name}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult Put(String Name, [FromBody] JObject ProcessParams = null)
        {
            try
            {
                String UserName = User.FindFirst(c => c.Type == "User")?.Value;
                String ApplicationId = User.FindFirst(c => c.Type == "ApplicationId")?.Value;
                // A missing IdDocSesion claim converts to 0, while a non-numeric one throws
                // FormatException and ends in a 400.
                Int32 IdDocSesion = Convert.ToInt32(User.FindFirst(c => c.Type == "IdDocSesion")?.Value);

                ApiProcess _process = new ApiProcess(_dbOptions, _iconfiguration);
                XmlDocument XmlResult = _process.ExecProcess(Name, ProcessParams, new Connection(UserName, ApplicationId, IdDocSesion, _dbOptions));
                return Ok(XmlResult);
            }
            catch (ProcException e)
            {
                // HTTPState maps SQLState 2 to 400 and 3 to 500, and passes a value such as 404
                // through unchanged.
                return StatusCode(e.HTTPState, new { message = _ApiError.GetApiError(Name, e.Message) });
            }
            catch (Exception e)
            {
                return BadRequest(new { message = _ApiError.GetApiError(Name, e.Message) });
            }
        }
    }
}
