/*
 * Marks each action whose controller or method carries [Authorize] as needing the Bearer security
 * scheme in the generated Swagger document, and adds a 401 Unauthorized response to it. Attributes
 * are read with inheritance enabled, so an [Authorize] on a base controller also counts.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ApiFilters
{
    //Customize "swagger.json" response for AUTH methods:  Add descriptions
    public class AuthResponsesOperationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var authAttributes = context.MethodInfo.DeclaringType.GetCustomAttributes(true)
                .Union(context.MethodInfo.GetCustomAttributes(true))
                .OfType<AuthorizeAttribute>();

            if (authAttributes.Any())
            {
                var scheme = new OpenApiSecurityScheme
                {
                    Reference = new OpenApiReference{  Type = ReferenceType.SecurityScheme,  Id = "Bearer" },
                    Scheme = "oauth2",
                    Name   = "Bearer",
                    In     = ParameterLocation.Header
                };

                var requirements = new OpenApiSecurityRequirement
                {
                    [scheme] = new List<string>()
                };

                // This replaces any Security list already on the operation rather than appending
                // to it. The empty list means no scopes are required.
                operation.Security = new List<OpenApiSecurityRequirement> { requirements };

                // TryAdd keeps an existing 401 entry if the operation already documents one.
                operation.Responses.TryAdd("401", new OpenApiResponse { Description = "Unauthorized" });
            }
        }
    }
}
