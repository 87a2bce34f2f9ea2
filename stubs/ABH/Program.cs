// Stand-in for the ABH web API (ABH Sign and ABH Ticket), an outside server that cannot be had here,
// written from the calls in CalneRel/Services/ABHService.cs and the ABH classes, on in-memory data.
// OAuth client credentials: POST {tenant}/oauth2/token checks the client id and secret it was started with
// and issues a bearer token; every other request must carry an issued token for its tenant.
// Args: <port> <clientId> <clientSecret>
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

int port = int.Parse(args[0]);
string clientId = args[1], clientSecret = args[2];

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.MapPost("{tenant}/oauth2/token", async (string tenant, HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
    string id = form?["client_id"], secret = form?["client_secret"];
    string basic = request.Headers.Authorization.ToString();
    if (basic.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
    {
        string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(basic[6..].Trim())).Split(':', 2);
        id = pair[0];
        secret = pair.Length > 1 ? pair[1] : null;
    }
    if ((string)form?["grant_type"] != "client_credentials")
        return Results.Json(new { error = "unsupported_grant_type", error_description = "Only client_credentials is supported." }, statusCode: 400);
    if (id != clientId || secret != clientSecret)
        return Results.Json(new { error = "invalid_client", error_description = "Invalid client credentials." }, statusCode: 401);

    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    Store.Tokens[token] = (tenant, DateTime.UtcNow.AddHours(1));
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
});

app.Use(async (context, next) =>
{
    string path = context.Request.Path.Value ?? "";
    string header = context.Request.Headers.Authorization.ToString();
    bool tokenRequest = path.EndsWith("/oauth2/token") && HttpMethods.IsPost(context.Request.Method);
    if (!tokenRequest && !(header.StartsWith("Bearer ") && Store.Tokens.TryGetValue(header[7..].Trim(), out var issued)
        && issued.Expires > DateTime.UtcNow && path.StartsWith("/" + issued.Tenant + "/")))
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});

SignApi.Map(app);
TicketApi.Map(app);

app.Start();
Console.WriteLine($"listening on {port}");
app.WaitForShutdown();

/// <summary>What the endpoints share: the issued tokens.</summary>
static class Store
{
    public static readonly ConcurrentDictionary<string, (string Tenant, DateTime Expires)> Tokens = new();
}
