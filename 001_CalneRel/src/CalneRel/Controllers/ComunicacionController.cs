/*
 * Issues a signed JWT for the application named in the request body. A User is built from the
 * posted credentials and logged in, and its session fields become the token claims. A Comunicacion
 * object for that user then loads its database data. The token, the user and that object are
 * returned together. Any exception along the way becomes a 400 whose message ApiError builds under
 * the name "Token".
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using ApiObjects;
using Microsoft.Extensions.Options;


namespace ApiControllers
{
    [Produces("application/json")]
    [ApiController]
    public class ComunicacionController : Controller
    {
        private readonly IConfiguration _iconfiguration;
        private readonly IOptions<DatabaseOptions> _dbOptions;
        private ApiError _ApiError;

        public ComunicacionController(IConfiguration iconfiguration, IOptions<DatabaseOptions> dbOptions)
        {
            _iconfiguration = iconfiguration;
            _dbOptions = dbOptions;
            _ApiError = new ApiError();
        }


        [HttpPost]
        [Route("api/comunicacion/token")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult Post([FromBody] TokenComunicacionParams Params)
        {
            try
            {

                // Validación de la licencia de la aplicacion y el usuario
                Licencia _Licencia = new Licencia(Params.IdAplicacion);

                // User object
                User _User = new User(Params.APIUser, Params.APIPassword, Params.IdAplicacion, Params.Equipo, _dbOptions);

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

                // The issuer comes from the hosturl setting and the audience from
                // ApiAuth:Audience. The token is valid from now for 60 days and is signed with
                // HMAC-SHA256 over the UTF-8 bytes of ApiAuth:SigningKey, so whatever validates
                // these tokens must use the same key, issuer and audience settings.
                var jwtToken = new JwtSecurityToken(
                issuer: _iconfiguration["hosturl"],
                audience: _iconfiguration["ApiAuth:Audience"],
                claims,
                expires: DateTime.UtcNow.AddDays(60),
                notBefore: DateTime.UtcNow,
                signingCredentials: new SigningCredentials
                    (new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_iconfiguration["ApiAuth:SigningKey"])), SecurityAlgorithms.HmacSha256)
                );

                // Built from the already logged-in user, so it has to come after Login. DbData
                // fills it before it is serialized into the response next to the token.
                Comunicacion _Comunicacion = new Comunicacion(_User, _dbOptions);
                _Comunicacion.DbData();

                return Ok(new { token = new JwtSecurityTokenHandler().WriteToken(jwtToken), user = _User, comunicacion = _Comunicacion });
            }
            catch (Exception e)
            {
                return BadRequest(new { message = _ApiError.GetApiError("Token", e.Message) });
            }
        }
    }
}
