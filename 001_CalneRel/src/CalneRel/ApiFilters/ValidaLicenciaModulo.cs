/*
 * Action filter attribute that runs before an action and maps the route's controller name to an
 * application id, then constructs a Licencia for it. ImaCash keeps its own name, TPV becomes
 * "Ahora TPV", and any other controller uses "AhoraInicio". Any exception, including one thrown
 * while building the Licencia, becomes a 400 result carrying an ApiError node, which stops the
 * action from running.
 */
using System;
using ApiObjects;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;

namespace ApiFilters
{
    public class ValidaLicenciaModulo : Attribute, IActionFilter
    {
        private ApiError _ApiError;
        private string _IdAplicacion;
        public ValidaLicenciaModulo()
        {
            _ApiError = new ApiError();
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            try
            {
                string controllerName = context.RouteData.Values["controller"].ToString();

                // The comparison ignores case, so "tpv" and "TPV" both match.
                if (controllerName.Equals("ImaCash", StringComparison.InvariantCultureIgnoreCase))
                {
                    _IdAplicacion = controllerName;
                }
                else if (controllerName.Equals("TPV", StringComparison.InvariantCultureIgnoreCase))
                {
                    _IdAplicacion = "Ahora TPV";
                }
                else
                {
                    _IdAplicacion = "AhoraInicio";
                }

                Licencia licencia = new Licencia(_IdAplicacion);
            }
            catch (Exception ex)
            {
                context.Result = new ObjectResult(new { ApiErrorRootNode = _ApiError.GetApiError("ValidaLicenciaModulo", ex.Message) }) { StatusCode = 400 };
            }
            
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }
    }
}
