/*
 * Issues JWTs tied to a ticket-signing licence and offers certificate validation and XML signing
 * behind them. Login decrypts licence credentials from the TBAI configuration section and opens a
 * User session with them plus the caller's application, workstation and session ids. It then signs
 * a 60-day HS256 token whose claims carry those identifiers. The certificate actions rebuild a
 * User, hand it to Certificado and read the certificate before any signing; the User comes from
 * the database options plus the token's claims, or, for a PUT to the signing route, from the TBAI
 * credentials and the request body.
 */
using System.Text;
using System.Security.Claims;
using ApiObjects;
using Microsoft.AspNetCore.Mvc;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Authorization;
using Swashbuckle.AspNetCore.Annotations;

namespace ApiControllers
{
    [ApiController]
    [Produces("application/json")]
    public class CertificadosController : Controller
    {
        /// <summary>
        /// Licence name given to Licencia during login.
        /// </summary>
        private static string CONST_TICKETBAI = "TICKET BAI";
        private readonly IConfiguration _iconfiguration;
        private readonly IOptions<DatabaseOptions> _dbOptions;

        /// <summary>
        /// Created once per controller instance and used only to build the error node returned by
        /// the two certificate actions.
        /// </summary>
        private ApiError _ApiError;

        public CertificadosController(IConfiguration iconfiguration, IOptions<DatabaseOptions> dbOptions)
        {
            _iconfiguration = iconfiguration;
            _dbOptions = dbOptions;
            _ApiError = new ApiError();
        }

        /// <summary>
        /// Login para obtener acceso a la API
        /// </summary>
        /// <remarks>
        /// Obtiene un Token válido para autenticares en todas las llamadas a la API. Es necesario pasar el Token en cada llamada a la API
        /// </remarks>
        [Route("api/Certificados/login")]
        [HttpPost]
        [SwaggerOperation(Summary = "Get Token", Description = "Obtiene un Token válido para autenticares en todas las llamadas a la API. Es necesario pasar el Token en cada llamada a la API")]
        [SwaggerResponse(400, "Error de validación")]
        [SwaggerResponse(200, "Token creado", typeof(JwtSecurityToken))]
        public IActionResult Post([FromBody] TokenParams Params)
        {
            try
            {
                ApiObjects.User? obUser = null;

                string sUser = _iconfiguration["TBAI:User"]; //se ha añadido un usuario de licencia por si el de conexión a datos es diferente al usuario que tiene la licencia
                string sPassword = _iconfiguration["TBAI:Password"];

                // Both encrypted values must be present; an empty one returns 400 at once instead
                // of reaching AESDecrypt.
                if (string.IsNullOrEmpty(sUser) || string.IsNullOrEmpty(sPassword))
                    return BadRequest(new { Error = "Error verificando la licencia TICKET BAI. Compruebe en el fichero de configuración de la API los valores de TBAI: User y Password." });
                else
                {

                    ApiObjects.ApiEncryption oApiEncryption = new ApiObjects.ApiEncryption();
                    // Configuration holds the licence credentials encrypted, so they are decrypted
                    // before the session is opened.
                    sUser = oApiEncryption.AESDecrypt(sUser, false);
                    sPassword = oApiEncryption.AESDecrypt(sPassword, false);


                    // The session uses the licence credentials, not the database options' user,
                    // together with ApplicationId, Equipo and IdDocSesion taken from the request
                    // body.
                    obUser = new ApiObjects.User(sUser, sPassword, Params.ApplicationId, Params.Equipo, Params.IdDocSesion, _dbOptions);
                    if (obUser == null)
                        return BadRequest(new { Error = "Error estableciendo la sesión. Verifique usuario y contraseña." });
                    else
                    {
                        var oLicencia = new Licencia(CONST_TICKETBAI);
                        // Claims carry identifiers only and no password. The certificate actions
                        // read ApplicationId, Equipo and IdDocSesion back from them, with
                        // IdDocSesion written as text here and parsed to an int there.
                        var claims = new[]
                        {
                            new Claim("User",obUser.UserName),
                            new Claim("ApplicationId",obUser.ApplicationID.ToString()),
                            new Claim("Equipo",obUser.Equipo.ToString()),
                            new Claim("IdEmpleado",obUser.IdEmpleado.ToString()),
                            new Claim("IdDocSesion",obUser.IdDocSesion.ToString())
                        };
                        string? hostUrl = _iconfiguration["hosturl"];
                        string? audience = _iconfiguration["ApiAuth:Audience"];
                        // The issuer is the hosturl setting and the audience is ApiAuth:Audience,
                        // valid from now for 60 days. The key is the UTF-8 bytes of
                        // ApiAuth:SigningKeyCertificados: a missing key, or one under 256 bits
                        // (for example fewer than 32 ASCII characters) for HS256, makes token
                        // creation throw, and the catch returns 400.
                        var token = new JwtSecurityToken(
                            hostUrl, audience,
                            claims,
                            expires: DateTime.UtcNow.AddDays(60),
                            notBefore: DateTime.UtcNow,
                            signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_iconfiguration["ApiAuth:SigningKeyCertificados"])), "HS256"));
                        // The response pairs the serialized token with the session user's
                        // identifiers and names, so the client can send the token as a bearer on
                        // later calls.
                        return Ok(new
                        {
                            Token = new JwtSecurityTokenHandler().WriteToken(token),
                            User = new
                            {
                                obUser.UserName,
                                obUser.IdEmpleado,
                                obUser.IdDepartamento,
                                obUser.IdGrupoSeguridad,
                                obUser.IdEmpresa,
                                obUser.IdDelegacion,
                                obUser.Equipo,
                                obUser.ApplicationID,
                                obUser.IdDocSesion,
                                obUser.Nombre,
                                obUser.Apellidos
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { Error = ex.Message });
            }
        }

        /// <summary>
        /// Lee los datos del certificado (Propietario, emisor y fecha de validez)
        /// </summary>
        /// <remarks>
        /// Lee los datos del certificado (Propietario, emisor y fecha de validez)
        /// </remarks>
        [HttpPost]
        [HttpPut]
        [Authorize]
        [Route("api/Certificados/ValidarCertificado")]
        public IActionResult leerCertificado([FromBody] TokenComunicacionParams Params)
        {
            string sError = "";
            try
            {
                ApiObjects.User obUser;
                var userSid = User.FindFirst(c => c.Type == "User")?.Value;
                var userPass = User.FindFirst(c => c.Type == "password")?.Value;
                var userApplicationId = User.FindFirst(c => c.Type == "ApplicationId")?.Value;
                var userEquipo = User.FindFirst(c => c.Type == "Equipo")?.Value;
                // Convert.ToInt32 turns a missing claim (null) into 0, while a non-numeric value
                // throws and is reported through the catch.
                var userIdDocSesion = Convert.ToInt32(User.FindFirst(c => c.Type == "IdDocSesion")?.Value);


                // The User is built from the database options' credentials with empty application
                // and workstation values, then overwritten with the token's claim values so that
                // Certificado works in the caller's session.
                obUser = new ApiObjects.User(_dbOptions.Value.User, _dbOptions.Value.Password, "", "", _dbOptions);
                obUser.IdDocSesion = userIdDocSesion;
                obUser.Equipo = userEquipo;
                obUser.ApplicationID = userApplicationId;

                ApiObjects.Certificado oClCertificado = new ApiObjects.Certificado(obUser, _dbOptions, _iconfiguration);
                // leerCertificado writes its failure text into sError; on success the response is
                // 200 with an empty string.
                if (oClCertificado.leerCertificado(ref sError))
                    return Ok("");
                else
                    return BadRequest("ERROR, no se ha podido validar el certificado: " + sError);
            }
            catch (Exception ex)
            {
                // Exceptions, unlike a failed certificate read, are wrapped through ApiError under
                // the "Token" label in an ErrorNode property.
                return BadRequest(new { ErrorNode = _ApiError.GetApiError("Token", ex.Message) });
            }
        }

        /// <summary>
        /// Firmar XML
        /// </summary>
        [HttpPost]
        [HttpPut]
        [Authorize]
        [Route("api/Certificados/TBAIFirmarXML")]
        public IActionResult GenerarFirmarXML([FromBody] ApiObjects.TokenParams Params)
        {
            string sError = "";

            try
            {
                ApiObjects.User? obUser = null;
                // A PUT ignores the token's claims and opens a session from the decrypted TBAI
                // credentials and the body, as login does, while a POST rebuilds the user from the
                // claims as ValidarCertificado does. Both still need a valid token because of
                // [Authorize].
                if (HttpContext.Request.Method == "PUT")
                {
                    ApiObjects.ApiEncryption oApiEncryption = new ApiObjects.ApiEncryption();
                    string sUser = _iconfiguration["TBAI:User"];
                    string sPassword = _iconfiguration["TBAI:Password"];
                    sUser = oApiEncryption.AESDecrypt(sUser, false);
                    sPassword = oApiEncryption.AESDecrypt(sPassword, false);

                    obUser = new ApiObjects.User(sUser, sPassword, Params.ApplicationId, Params.Equipo, Params.IdDocSesion, _dbOptions);
                }
                else
                {
                    var userSid = User.FindFirst(c => c.Type == "User")?.Value;
                    var userPass = User.FindFirst(c => c.Type == "password")?.Value;
                    var userApplicationId = User.FindFirst(c => c.Type == "ApplicationId")?.Value;
                    var userEquipo = User.FindFirst(c => c.Type == "Equipo")?.Value;
                    var userIdDocSesion = Convert.ToInt32(User.FindFirst(c => c.Type == "IdDocSesion")?.Value);

                    obUser = new ApiObjects.User(_dbOptions.Value.User, _dbOptions.Value.Password, "", "", _dbOptions);
                    obUser.IdDocSesion = userIdDocSesion;
                    obUser.Equipo = userEquipo;
                    obUser.ApplicationID = userApplicationId;
                }

                ApiObjects.Certificado oClCertificado = new ApiObjects.Certificado(obUser, _dbOptions, _iconfiguration);
                // Signing happens only after the certificate reads successfully, and both steps
                // share sError. Whatever FirmarXML leaves in sError on success becomes the 200
                // body.
                if (oClCertificado.leerCertificado(ref sError))

                    if (oClCertificado.FirmarXML(ref sError))
                        return Ok(sError);
                    else
                        return BadRequest("ERROR, no se ha podido FIRMAR el XML: " + sError);
                else
                    return BadRequest("ERROR, no se ha podido validar el certificado: " + sError);

            }
            catch (Exception ex)
            {
                return BadRequest(new { ErrorNode = _ApiError.GetApiError("Token", ex.Message) });
            }
        }

    }
}
