/*
 * Builds and runs the web host. It loads configuration from the encrypted appsettings.json,
 * environment variables and the command line. It registers the database options, the scoped
 * context and filters, the license, ABH and updater services with their background workers, JWT
 * bearer authentication and Swagger. It publishes the built provider to RenraviaServiceLocator
 * before the pipeline starts.
 */
using Anemonis.AspNetCore.RequestDecompression;
using ApiObjects;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi.Models;
using System.Text;

public partial class Program
{
    public const string ApiPath = "api";

    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Configuration.AddEncryptedAESProvider(Path.Combine(builder.Environment.ContentRootPath, "appsettings.json"), true, false);
        // Sources added later override earlier ones, so an environment variable beats
        // appsettings.json and a command-line argument beats both.
        builder.Configuration.AddEnvironmentVariables();
        builder.Configuration.AddCommandLine(args);
        InitstartAppProvider.addinicialicedata(builder.Configuration);

        builder.Services.Configure<DatabaseOptions>(builder.Configuration.GetSection("Data"));
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddScoped<DatabaseContext>();
        builder.Services.AddScoped<ApiFilters.Impersonar>();
        builder.Services.AddScoped<ApiFilters.ValidaSesionPrincipal>();
        builder.Services.AddSingleton<ILicenseStatus, LicenseStatus>();
        builder.Services.AddSingleton<CalneRel.Services.ABHService>();
        // ActivatorUtilities passes this new DatabaseContext to the matching constructor parameter
        // and resolves the other parameters from the container.
        builder.Services.AddHostedService(sp => ActivatorUtilities.CreateInstance<CalneRel.Services.ABHTicketService>(sp, new DatabaseContext()));
        builder.Services.AddHostedService<CalneRel.Services.ABHSignService>();
        builder.Services.AddSingleton<CalneRel.Services.ActualizadorService>();
        builder.Services.AddHostedService<CalneRel.Services.CheckVersionsService>();
        // Makes code-page encodings such as Windows-1252 available to Encoding.GetEncoding, which
        // .NET Core leaves out by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // Newtonsoft.Json is needed to bind request bodies to JObject, as ProcessController's Put
        // does.
        builder.Services.AddControllers().AddNewtonsoftJson();
        builder.Services.AddRequestDecompression<brDecompressionProvider>();

        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
        {
            // A token passes only if its issuer equals hosturl, its audience equals
            // ApiAuth:Audience, it has not expired, and it is signed with either of the two keys.
            // Both keys must be configured, because a null key makes GetBytes throw.
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                ValidIssuer = builder.Configuration["hosturl"],
                ValidAudience = builder.Configuration["ApiAuth:Audience"],
                IssuerSigningKeys = new[]
                {
                    new SymmetricSecurityKey(Encoding.UTF8.GetBytes(builder.Configuration["ApiAuth:SigningKey"])),
                    new SymmetricSecurityKey(Encoding.UTF8.GetBytes(builder.Configuration["ApiAuth:SigningKeyCertificados"])),
                }
            };
        });

        builder.Services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new OpenApiInfo { Title = "CalneRel API", Version = "v1" });
            c.EnableAnnotations();
            c.DocumentFilter<ApiFilters.DocumentFilterAddPath>();
            c.OperationFilter<ApiFilters.AuthResponsesOperationFilter>();
            c.OperationFilter<ApiFilters.SecurityRequirementsOperationFilter>();
            c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
            {
                Description = "JWT: Bearer {token}",
                Name = "Authorization",
                In = ParameterLocation.Header,
                Type = SecuritySchemeType.Http,
                Scheme = "bearer",
                BearerFormat = "JWT"
            });
        });

        var app = builder.Build();
        // This is set before Run starts the hosted services, so they and classes not created by
        // injection can already resolve services.
        RenraviaServiceLocator.Current = app.Services;

        app.UseRequestDecompression();
        app.UseSwagger();
        app.UseSwaggerUI();
        // Authentication must come before authorization so that [Authorize] sees the user built
        // from the token.
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        app.Run();
    }
}
