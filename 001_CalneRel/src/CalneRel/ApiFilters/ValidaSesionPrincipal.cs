/*
 * Action filter for requests whose user carries an IdDocSesionPrincipal claim. It checks that the
 * matching row still exists in Ahora_Sesion, using a connection built from the User and
 * ApplicationId claims. Requests without that claim pass through untouched. A non-numeric claim, a
 * missing row or any database error sets a result with status 441 and an ApiError node, which
 * keeps the action from executing.
 */
using ApiObjects;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;

namespace ApiFilters
{
    public class ValidaSesionPrincipal : IActionFilter
    {
        private readonly IOptions<DatabaseOptions> _dbOptions;
        private ApiError _ApiError;

        public ValidaSesionPrincipal(IOptions<DatabaseOptions> dbOptions)
        {
            _dbOptions = dbOptions;
            _ApiError = new ApiError();
        }
        public void OnActionExecuting(ActionExecutingContext context)
        {
            try
            {
                Connection baseDatosPrincipal;

                var iddocPrincipalClaim = context.HttpContext.User.FindFirst(c => c.Type == "IdDocSesionPrincipal")?.Value;
                var userNameClaim       = context.HttpContext.User.FindFirst(c => c.Type == "User")?.Value;
                var appIdClaim          = context.HttpContext.User.FindFirst(c => c.Type == "ApplicationId")?.Value;

                if (iddocPrincipalClaim != null) {
                    //Comprueba si existe la sesion del login principal
                    baseDatosPrincipal  = new Connection(userNameClaim, appIdClaim, _dbOptions);

                    // The claim is parsed to int before the query is built, so only a number
                    // reaches the SQL text. For example, "12a" fails here with the relogin
                    // message.
                    if (!int.TryParse(iddocPrincipalClaim, out int idDocPrincipal))
                    {
                        throw new Exception("Los datos de la sesión principal son incorrectos. Vuelva a loguearse");
                    }

                    object IdDoc        = baseDatosPrincipal.GetValue($"SELECT IdDoc FROM Ahora_Sesion WHERE Iddoc = {idDocPrincipal}");

                    // A null from GetValue is read as the session row being gone.
                    if (IdDoc == null)
                    {
                        throw new Exception("Los datos de la sesión principal son incorrectos. Vuelva a loguearse");
                    }
                }

            }
            catch (Exception ex)
            {
                context.Result = new ObjectResult(new { ApiErrorRootNode = _ApiError.GetApiError("ValidaSesionPrincipal", ex.Message) }) { StatusCode = 441 };
            }
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }
    }
}
