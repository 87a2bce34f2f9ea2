/*
 * Post-processes each generated Swagger document. It builds an ApiSwagger from the injected
 * database options, then passes the document by ref to AddExecProcess, AddListMethod and
 * DelControllers, in that order.
 */
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ApiFilters
{
    public class DocumentFilterAddPath : IDocumentFilter
    {
        readonly IOptions<ApiObjects.DatabaseOptions> _dbOptions;

        public DocumentFilterAddPath(IOptions<ApiObjects.DatabaseOptions> dbOptions) {
            _dbOptions = dbOptions;
        }

        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            ApiObjects.ApiSwagger apiSwagger = new ApiObjects.ApiSwagger(_dbOptions);

            apiSwagger.AddExecProcess(ref swaggerDoc);

            apiSwagger.AddListMethod(ref swaggerDoc);

            apiSwagger.DelControllers(ref swaggerDoc);
        }
    }
}
