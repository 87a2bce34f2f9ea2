/*
 * Tests the generic database API: Swagger publishing of database objects, a startup setting, the
 * licence refusal on the token and validation routes, direct User and Comunicacion logins, and the
 * List, Object and Process routes run as a token's user. Requests go through the shared fixture's
 * clients, and rows are arranged and read back with fixture.Psql. Object and Process bodies send
 * every value as a string, and the value OUTPUT asks for an output parameter, which comes back
 * under API, API-Response, Data, R.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using ApiObjects;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalneRel.Tests;

/// <summary>Start, logins, List, Object and Process on the SQL Server stand-in.</summary>
[Collection("Api")]
public class CoreTests
{
    private readonly ApiFixture _fixture;

    public CoreTests(ApiFixture fixture) => _fixture = fixture;

    /// <summary>A JSON body with the property names as written (the parameter names of the procedures).</summary>
    private static StringContent Json(object body) => new(Newtonsoft.Json.JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");

    [Fact]
    public async Task SwaggerPublishesTheDatabasePaths()
    {
        var doc = JObject.Parse(await _fixture.Factory.CreateClient().GetStringAsync("swagger/v1/swagger.json"));
        var paths = ((JObject)doc["paths"]!).Properties().Select(p => p.Name).ToList();
        // The served document must list at least one Process path and one List path.
        Assert.Contains("/api/Process/pAPI_Pedido_Crear", paths);
        Assert.Contains(paths, p => p.StartsWith("/api/List/"));

        var objetos = new OpenApiDocument { Paths = new OpenApiPaths() };
        // Object paths are checked on a document built directly by AddObjectProcess, which adds
        // them through the ref parameter.
        new ApiSwagger(Options.Create(_fixture.DbOptions)).AddObjectProcess(ref objetos);
        var objeto = objetos.Paths["/api/Object/Clientes"];
        // Order sorts by the OperationType enum, in which Put precedes Post and Delete, so the
        // operations must be exactly these three.
        Assert.Equal(new[] { OperationType.Put, OperationType.Post, OperationType.Delete }, objeto.Operations.Keys.Order());
        // The JSON body schema of each of the three verbs must include CodigoExterno.
        Assert.All(objeto.Operations.Values, o => Assert.Contains("CodigoExterno", o.RequestBody.Content["application/json"].Schema.Properties.Keys));
    }

    [Fact]
    public void PublicImagesFolderIsMadeFromPathImagenes()
    {
        var config = _fixture.Factory.Services.GetRequiredService<IConfiguration>();
        // The key is set after startup, so the test polls it for up to five seconds before
        // asserting.
        SpinWait.SpinUntil(() => config["pathImagenesPublica"] != null, 5000);
        Assert.Equal("/tmp/calnerel/imagenes/API-publica", config["pathImagenesPublica"]);
        Assert.True(Directory.Exists("/tmp/calnerel/imagenes/API-publica"));
    }

    [Fact]
    public async Task TokenAndLicenceValidationAnswerTheLicenceRefusal()
    {
        var client = _fixture.Factory.CreateClient();
        // Both the token route and the licence check answer 400 with the licence message.
        var token = await client.PostAsJsonAsync("api/comunicacion/token", new { IdAplicacion = "AhoraInicio", APIUser = "ana", APIPassword = "Ana.1234", Equipo = "PC1" });
        var validar = await client.PostAsJsonAsync("api/Licencias/validar", new { username = "ana", ApplicationId = "AhoraInicio" });
        foreach (var response in new[] { token, validar })
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("Base de datos no licenciada", await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public void BehindTheLicenceUserLogsInAndReadsTheDatabase()
    {
        var options = Options.Create(_fixture.DbOptions);
        // A wrong password fails inside the User constructor, which throws a plain Exception
        // carrying the database's login error.
        Assert.Contains("Login failed for user 'ana'", Assert.Throws<Exception>(() => new User("ana", "mala", "AhoraInicio", "PC1", options)).Message);
        // ON CONFLICT DO NOTHING lets reruns pass. The password holds ; and =, the separators of a
        // connection string, and must still log in.
        _fixture.Psql("INSERT INTO sql_logins VALUES ('eva', 'Eva;1234=') ON CONFLICT DO NOTHING");
        Assert.Equal("eva", new User("eva", "Eva;1234=", "AhoraInicio", "PC1", options).UserName);

        var user = new User("ana", "Ana.1234", "AhoraInicio", "PC1", options);
        // Login fills IdEmpleado and IdDocSesion and opens a session row whose Equipo is the
        // device given.
        user.Login();
        Assert.Equal(1, user.IdEmpleado);
        Assert.Equal("PC1", _fixture.Psql($"SELECT Equipo FROM Ahora_Sesion WHERE IdDoc = {user.IdDocSesion}"));
        // PasswordEncrypt must decrypt back to the plain password for the user name to be
        // returned.
        Assert.Equal("ana", new ApiEncryption().AESDecrypt(user.PasswordEncrypt, false) == "Ana.1234" ? user.UserName : null);

        var comunicacion = new Comunicacion(user, options);
        // DbData fills Dbname and Server for the user's connection.
        comunicacion.DbData();
        Assert.Equal("AHORA", comunicacion.Dbname);
        Assert.False(string.IsNullOrEmpty(comunicacion.Server));
    }

    [Fact]
    public async Task ListGivesTheRowsOfTheObjectAsTheTokensUser()
    {
        // Select and Where are passed through as SQL text; department 20 gives two rows, compared
        // in order.
        var response = await _fixture.Client().PostAsJsonAsync("api/List/vAPI_Empleados", new { Select = "IdEmpleado, Nombre", Where = "IdDepartamento = 20" });
        var rows = JObject.Parse(await response.Content.ReadAsStringAsync())["API"]!["API-Response"]!["Data"]!["R"]!;
        Assert.Equal(new[] { "Luis", "Marta" }, rows.Select(r => r["Nombre"]!.ToString()));

        // A literal column with a non-ASCII value must come through unchanged; a single row
        // arrives as an object, not an array.
        response = await _fixture.Client().PostAsJsonAsync("api/List/vAPI_Empleados", new { Select = "Nombre, 'sí' AS Marca", Where = "Nombre = 'Luis'" });
        var row = JObject.Parse(await response.Content.ReadAsStringAsync())["API"]!["API-Response"]!["Data"]!["R"]!;
        Assert.Equal("Luis sí", $"{row["Nombre"]} {row["Marca"]}");
    }

    [Fact]
    public async Task ListWithNoBodyGivesEveryRowLikeAnEmptyFilter()
    {
        // Null content is treated like an empty Select and Where and returns every row of
        // Delegaciones.
        var response = await _fixture.Client().PostAsync("api/List/Delegaciones", null);
        var rows = JObject.Parse(await response.Content.ReadAsStringAsync())["API"]!["API-Response"]!["Data"]!["R"]!;
        Assert.Equal(new[] { "Central Madrid", "Delegación Bilbao" }, rows.Select(r => r["Descrip"]!.ToString()));
    }

    [Fact]
    public async Task ListAnswersTheDatabaseMessageForAMissingObjectOrAWrongSession()
    {
        var missing = await (await _fixture.Client().PostAsJsonAsync("api/List/NoExiste", new { Select = "", Where = "" })).Content.ReadAsStringAsync();
        // The database's own error text for an unknown object is returned in the body.
        Assert.Contains("El nombre de objeto 'NoExiste' no es válido.", missing);

        var client = _fixture.Factory.CreateClient();
        // The extra IdDocSesion claim points the token at a session that does not exist.
        client.DefaultRequestHeaders.Authorization = new("Bearer", _fixture.Token("ana", "Ana.1234", "AhoraInicio", "PC1", new Claim("IdDocSesion", "999999")));
        var response = await client.PostAsJsonAsync("api/List/vAPI_Empleados", new { Select = "", Where = "" });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Los datos de sesión son incorrectos", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ObjectRunsTheProcedureOfEachActionWithItsOutputAndMessages()
    {
        var client = _fixture.Client();
        async Task<JToken> Send(HttpMethod method, object body)
        {
            // All actions share one route, and the HTTP method picks which one runs.
            var response = await client.SendAsync(new HttpRequestMessage(method, "api/Object/Clientes") { Content = Json(body) });
            return JObject.Parse(await response.Content.ReadAsStringAsync())["API"]!["API-Response"]!;
        }

        // IdCliente OUTPUT asks for the new id back; the nested Datos object is stored as XML,
        // recognised by the MessageGroup element in its text.
        var created = await Send(HttpMethod.Post, new { Nombre = "Nueva S.A.", CIF = "A00000001", IdCliente = "OUTPUT", Datos = new { Linea = new[] { "uno", "dos" } } });
        var id = created["Data"]!["R"]!["IdCliente"]!.ToString();
        Assert.Equal("Nueva S.A.", _fixture.Psql($"SELECT Nombre FROM Clientes WHERE IdCliente = {id}"));
        Assert.Contains("<MessageGroup>", _fixture.Psql($"SELECT Datos::text FROM Clientes WHERE IdCliente = {id}"));
        // A name with a single quote must be stored exactly as sent.
        var quoted = (await Send(HttpMethod.Post, new { Nombre = "L'Aurora S.L.", IdCliente = "OUTPUT" }))["Data"]!["R"]!["IdCliente"]!.ToString();
        Assert.Equal("L'Aurora S.L.", _fixture.Psql($"SELECT Nombre FROM Clientes WHERE IdCliente = {quoted}"));

        // PUT changes Email, and its Resultado output carries modificado.
        Assert.Contains("modificado", (await Send(HttpMethod.Put, new { IdCliente = id, Email = "x@nueva.example", Resultado = "OUTPUT" }))["Data"]!["R"]!["Resultado"]!.ToString());
        Assert.Equal("x@nueva.example", _fixture.Psql($"SELECT Email FROM Clientes WHERE IdCliente = {id}"));
        // DELETE keeps the row and sets Activo to false, which psql prints as f.
        await Send(HttpMethod.Delete, new { IdCliente = id, Resultado = "OUTPUT" });
        Assert.Equal("f", _fixture.Psql($"SELECT Activo FROM Clientes WHERE IdCliente = {id}"));
    }

    [Fact]
    public async Task ProcessRunsAListedProcedureWithDerivedParameters()
    {
        var client = _fixture.Client();
        // The strings are converted by the procedure's parameter types: 12.5 is stored as 12.50
        // and 1 as true, and Usuario is filled from the token's user.
        var response = await client.PutAsync("api/Process/pAPI_Pedido_Crear", Json(new { IdCliente = "1", Referencia = "REF-9", Importe = "12.5", Urgente = "1", IdPedido = "OUTPUT" }));
        var id = JObject.Parse(await response.Content.ReadAsStringAsync())["API"]!["API-Response"]!["Data"]!["R"]!["IdPedido"]!.ToString();
        Assert.Equal("REF-9|12.50|true|ana", _fixture.Psql($"SELECT Referencia || '|' || Importe || '|' || Urgente || '|' || Usuario FROM Pedidos WHERE IdPedido = {id}"));
        // An ampersand and angle brackets in Referencia check that outputs returned inside oXML
        // come back unescaped.
        _fixture.Psql($"UPDATE Pedidos SET Referencia = 'R&D <9>' WHERE IdPedido = {id}");
        var read = await client.PutAsync("api/Process/pAPI_Pedido_Consultar", Json(new { IdPedido = id, Referencia = "OUTPUT", Importe = "OUTPUT" }));
        var outputs = JObject.Parse(await read.Content.ReadAsStringAsync())["API"]!["API-Response"]!["Data"]!["R"]!["oXML"]!;
        Assert.Equal("R&D <9>", outputs["Referencia"]!.ToString());
        Assert.Equal(12.5m, decimal.Parse(outputs["Importe"]!.ToString(), System.Globalization.CultureInfo.InvariantCulture));

        // A procedure missing from the active process table is refused with a 400.
        var refused = await client.PutAsJsonAsync("api/Process/pAPI_Pedido_Anular", new { });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("no está en la tabla de procesos activos", await refused.Content.ReadAsStringAsync());

        // Importe 0 reaches the procedure, and its own error message is returned in the body.
        var wrong = await client.PutAsync("api/Process/pAPI_Pedido_Crear", Json(new { IdCliente = "1", Referencia = "REF-0", Importe = "0", IdPedido = "OUTPUT" }));
        Assert.Contains("El importe del pedido debe ser mayor que cero.", await wrong.Content.ReadAsStringAsync());
    }
}
