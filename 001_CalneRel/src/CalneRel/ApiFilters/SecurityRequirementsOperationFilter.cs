/*
 * Adds the Bearer security requirement and a 403 Forbidden response to operations whose action
 * method, not its controller, has at least one [Authorize]. The policies are collected and
 * de-duplicated, but only their presence matters. An [Authorize] with no policy still yields one
 * null entry, so it also triggers the change.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ApiFilters
{
    //Customize "swagger.json" response for:  Add descriptions
    public class SecurityRequirementsOperationFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var requiredScopes = context.MethodInfo.GetCustomAttributes(true)
                .OfType<AuthorizeAttribute>()
                .Select(attr => attr.Policy)
                .Distinct();

            if (requiredScopes.Any())
            {
                var scheme = new OpenApiSecurityScheme
                {
                    Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "Bearer" },
                    Scheme = "oauth2",
                    Name = "Bearer",
                    In = ParameterLocation.Header
                };

                var requirements = new OpenApiSecurityRequirement
                {
                    [scheme] = new List<string>()
                };

                operation.Security = new List<OpenApiSecurityRequirement> { requirements };

                // TryAdd leaves an already documented 403 response untouched.
                operation.Responses.TryAdd("403", new OpenApiResponse { Description = "Forbidden" });
            }
        }
    }
}
