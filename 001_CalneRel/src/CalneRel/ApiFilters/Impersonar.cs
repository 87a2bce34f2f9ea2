using ApiObjects;
using Microsoft.AspNetCore.Mvc.Filters;

namespace ApiFilters
{
    /// <summary>
    /// Contextualiza la base de datos con el usuario, la sesión y la aplicación del token.
    /// </summary>
    public class Impersonar : IActionFilter
    {
        private readonly DatabaseContext _dbContext;

        public Impersonar(DatabaseContext dbContext)
        {
            _dbContext = dbContext;
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            var user = context.HttpContext.User;
            _dbContext.UsuarioContexto = user.FindFirst("User")?.Value ?? "";
            _dbContext.IdDocSesion = Convert.ToInt32(user.FindFirst("IdDocSesion")?.Value);
            _dbContext.IdAplicacion = user.FindFirst("ApplicationId")?.Value ?? "";
        }

        public void OnActionExecuted(ActionExecutedContext context) { }
    }
}
