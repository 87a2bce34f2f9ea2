/*
 * Exposes HTTP endpoints that AES-encrypt a string through ApiEncryption and return it wrapped in
 * OkResultData, plus two liveness probes. Encrypt reads the string from a POST body. Encriptar
 * reads it from a GET query string and is hidden from the API explorer, as are both probes. Both
 * encrypt actions turn any exception into a 400 built by the shared ApiError instance.
 */
using ApiObjects;
using Microsoft.AspNetCore.Mvc;
using System;

namespace CalneRel.Controllers
{
    [ApiController]
    public class UtilsController : ControllerBase
    {
        /// <summary>
        /// Built once per controller instance and used only to shape error bodies in the catch
        /// blocks.
        /// </summary>
        ApiError _ApiError;
        public UtilsController()
        {
            _ApiError = new ApiError();
        }

        [HttpPost]
        [Route(Program.ApiPath + "/[controller]/encrypt")]
        public IActionResult Encrypt([FromBody] string Cadena = null)
        {

            try
            {
                ApiEncryption apiEncryption = new ApiEncryption();
                return Ok(new OkResultData<string>(apiEncryption.AESEncrypt(Cadena)));
            }
            catch (Exception ex)
            {
                // The error body carries only the exception message under the fixed title "Error".
                return BadRequest(new BadRequestResult<ApiErrorRootNode>(_ApiError.GetApiError("Error", ex.Message)));
            }
        }

        [HttpGet]
        [Route(Program.ApiPath + "/[controller]/Encriptar")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult Encriptar([FromQuery] string Cadena = null)
        {
            try
            {
                ApiEncryption apiEncryption = new ApiEncryption();
                return Ok(new OkResultData<string>(apiEncryption.AESEncrypt(Cadena)));
            }
            catch (Exception ex)
            {
                return BadRequest(new BadRequestResult<ApiErrorRootNode>(_ApiError.GetApiError("Error", ex.Message)));
            }
        }

        [HttpGet]
        [Route(Program.ApiPath + "/[controller]/alive")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult Alive()
        {
            // Alive answers with an empty 200, while Vivo wraps the string "OK" in OkResultData.
            return Ok();
        }
        [HttpGet]
        [Route(Program.ApiPath + "/[controller]/vivo")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult Vivo()
        {
            return Ok(new OkResultData<string>("OK"));
        }

    }
}
