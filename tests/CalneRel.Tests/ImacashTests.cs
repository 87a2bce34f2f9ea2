/*
 * Tests the Imacash controller. Over HTTP each action tried gets the licence refusal, so the other
 * tests build the controller from the application's services and a token's claims, run the
 * Impersonar filter on it as MVC would, and call its actions directly. Successful results are
 * XmlDocument values inside OkObjectResult; refusals are BadRequest or ObjectResult bodies read as
 * JSON, and rows are arranged and checked through fixture.Psql.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Xml;
using ApiControllers;
using ApiFilters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalneRel.Tests;

/// <summary>Imacash: over HTTP the licence filter refuses; behind it, the actions as the program builds and filters them.</summary>
[Collection("Api")]
public class ImacashTests
{
    private readonly ApiFixture _fixture;

    public ImacashTests(ApiFixture fixture) => _fixture = fixture;

    /// <summary>The controller made by the app's services, with the token's user, after the Impersonar filter (and, for TPV, ValidaSesionPrincipal).</summary>
    private (ImacashController controller, ActionExecutingContext context) Controller(string token)
    {
        // One scope gives the controller and the filters the same scoped services that a request
        // would share.
        var scope = _fixture.Factory.Services.CreateScope();
        // The token is only read, not validated, and its claims become the user of a Bearer
        // identity.
        var http = new DefaultHttpContext
        {
            RequestServices = scope.ServiceProvider,
            User = new ClaimsPrincipal(new ClaimsIdentity(new JwtSecurityTokenHandler().ReadJwtToken(token).Claims, "Bearer")),
        };
        var action = new ActionContext(http, new RouteData(), new Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor());
        // ActivatorUtilities fills the controller's constructor from the scope.
        var controller = ActivatorUtilities.CreateInstance<ImacashController>(scope.ServiceProvider);
        controller.ControllerContext = new ControllerContext(action);
        var context = new ActionExecutingContext(action, new List<IFilterMetadata>(), new Dictionary<string, object?>(), controller);
        // Impersonar runs before any action, as it would in the pipeline; the context is returned
        // so callers can run further filters and read context.Result.
        scope.ServiceProvider.GetRequiredService<Impersonar>().OnActionExecuting(context);
        return (controller, context);
    }

    /// <summary>
    /// Fails unless the result is a 200 OkObjectResult, then casts its value to the XmlDocument the
    /// actions return.
    /// </summary>
    private static XmlDocument Xml(IActionResult result) => (XmlDocument)Assert.IsType<OkObjectResult>(result).Value!;

    [Fact]
    public async Task EveryActionOverHttpAnswersTheLicenceRefusal()
    {
        // The token is for the IMACASH application, yet all three routes still answer 400 with the
        // licence message.
        var client = _fixture.Client("ana", "Ana.1234", "IMACASH");
        foreach (var response in new[]
        {
            await client.PostAsJsonAsync("api/Imacash/login", new { username = "ana", password = "Ana.1234", equipo = "CAJA1" }),
            await client.GetAsync("api/Imacash/usuarios"),
            await client.DeleteAsync("api/Imacash/logout"),
        })
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("Base de datos no licenciada", await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public void UsuariosMostradoresAndTransaccionesOfADay()
    {
        var (controller, _) = Controller(_fixture.Token("ana", "Ana.1234", "IMACASH", "CAJA1"));
        Assert.Equal(3, Xml(controller.Usuarios()).SelectNodes("/Usuarios/Usuario")!.Count);
        Assert.Equal(new[] { "1", "2" }, Xml(controller.Mostradores()).SelectNodes("/Mostradores/Mostrador/IdMostrador")!.Cast<XmlNode>().Select(n => n.InnerText));
        // Transactions are filtered by day: today gives operations 1 and 2, and yesterday gives
        // operation 3.
        Assert.Equal(new[] { "1", "2" }, Xml(controller.Transacciones(DateTime.Today)).SelectNodes("//IdOperacion")!.Cast<XmlNode>().Select(n => n.InnerText));
        Assert.Equal(new[] { "3" }, Xml(controller.Transacciones(DateTime.Today.AddDays(-1))).SelectNodes("//IdOperacion")!.Cast<XmlNode>().Select(n => n.InnerText));
    }

    [Fact]
    public void TransaccionUpdatesTheOperationOrAnswersTheDatabaseMessage()
    {
        var (controller, _) = Controller(_fixture.Token("ana", "Ana.1234", "IMACASH", "CAJA1"));
        // A known operation is updated and answers Estado OK, and the row keeps the values sent.
        var ok = controller.Transaccion(new ApiObjects.Imacash.TransaccionImacashParams { IdOperacion = 2, IdImacash = "IMA-77", IdEstado = 3, Resultado = "Cobrado" });
        Assert.Equal("OK", Xml(ok).SelectSingleNode("/Transaccion/Estado")!.InnerText);
        Assert.Equal("IMA-77|3|Cobrado", _fixture.Psql("SELECT IdImacash || '|' || IdEstado || '|' || Resultado FROM TPV_Imacash_Transacciones WHERE IdOperacion = 2"));

        // Operation 99 does not exist, so the database message comes back as a BadRequest.
        var wrong = controller.Transaccion(new ApiObjects.Imacash.TransaccionImacashParams { IdOperacion = 99, IdImacash = "X", IdEstado = 1 });
        Assert.Contains("La operación 99 no existe.", JObject.FromObject(Assert.IsType<BadRequestObjectResult>(wrong).Value!).ToString());
    }

    [Fact]
    public void LogoutDeletesTheSessionsOfTheUser()
    {
        var token = _fixture.Token("ana", "Ana.1234", "IMACASH", "CAJA2");
        // Making the token opened an IMACASH session for employee 1.
        Assert.NotEqual("0", _fixture.Psql("SELECT count(*) FROM Ahora_Sesion WHERE IdEmpleado = 1 AND IdAplic = 'IMACASH'"));
        var (controller, _) = Controller(token);
        // Delete removes every IMACASH session of that employee, so a second call finds none and
        // answers Usuario no logeado.
        Assert.IsType<OkObjectResult>(controller.Delete());
        Assert.Equal("0", _fixture.Psql("SELECT count(*) FROM Ahora_Sesion WHERE IdEmpleado = 1 AND IdAplic = 'IMACASH'"));
        Assert.Contains("Usuario no logeado.", JObject.FromObject(Assert.IsType<BadRequestObjectResult>(controller.Delete()).Value!).ToString());
    }

    [Fact]
    public void TpvProcessRunsAsTheTokensUserAndSession()
    {
        var token = _fixture.Token("ana", "Ana.1234", "IMACASH", "TPV2");
        var (controller, _) = Controller(token);
        var pedido = JObject.FromObject(new { IdCliente = "1", Referencia = "REF-TPV", Importe = "3", IdPedido = "OUTPUT" });
        // Put runs the listed procedure with the JObject as its parameters; IdPedido OUTPUT
        // returns the new id, and Usuario shows the token's user.
        var id = Xml(controller.Put("pAPI_Pedido_Crear", pedido)).SelectSingleNode("//IdPedido")!.InnerText;
        Assert.Equal("ana", _fixture.Psql($"SELECT Usuario FROM Pedidos WHERE IdPedido = {id}"));

        // Deleting the token's own session row makes the next call on the same controller fail the
        // session check.
        _fixture.Psql($"DELETE FROM Ahora_Sesion WHERE IdDoc = {new JwtSecurityTokenHandler().ReadJwtToken(token).Claims.First(c => c.Type == "IdDocSesion").Value}");
        var refused = Assert.IsAssignableFrom<ObjectResult>(controller.Put("pAPI_Pedido_Crear", pedido));
        Assert.Contains("Los datos de sesión son incorrectos", JObject.FromObject(refused.Value!).ToString());
    }

    [Fact]
    public void TpvProcessChecksThePrincipalSessionThenHandsOnToGestionDocumental()
    {
        var principal = _fixture.Token("ana", "Ana.1234", "AhoraInicio", "TPV1");
        // An AhoraInicio session on TPV1 serves as the principal session; its IdDocSesion goes
        // into the IMACASH token's IdDocSesionPrincipal claim.
        var idDocPrincipal = new JwtSecurityTokenHandler().ReadJwtToken(principal).Claims.First(c => c.Type == "IdDocSesion").Value;
        // Queues a Base64 document for the document procedure to write into the given folder under
        // the given name.
        _fixture.Psql("INSERT INTO Documentos_Documento_B64 (Base64, Folder, Name) VALUES ('SG9sYQ==', '/tmp/calnerel/gestdoc-test', 'hola.txt')");

        // First an unknown principal session, which ValidaSesionPrincipal refuses with status 441;
        // then the real one, which sets no result and lets the actions run.
        foreach (var (idDoc, status) in new[] { ("999999", (int?)441), (idDocPrincipal, null) })
        {
            var (controller, context) = Controller(_fixture.Token("ana", "Ana.1234", "IMACASH", "TPV1", new Claim("IdDocSesionPrincipal", idDoc)));
            ((ValidaSesionPrincipal)ActivatorUtilities.CreateInstance(context.HttpContext.RequestServices, typeof(ValidaSesionPrincipal))).OnActionExecuting(context);
            Assert.Equal(status, (context.Result as ObjectResult)?.StatusCode);
            if (status != null) continue;

            var result = Xml(controller.Put("pAPI_GestionDocumental_Documentos"));
            Assert.Contains("Documento generado.", result.SelectSingleNode("//APIExec/APIGestDoc")!.InnerText);
            // The written file must hold the expected text, and the queued row must be gone
            // afterwards.
            Assert.Equal("Hola", File.ReadAllText("/tmp/calnerel/gestdoc-test/hola.txt"));
            Assert.Equal("0", _fixture.Psql("SELECT count(*) FROM Documentos_Documento_B64 WHERE Name = 'hola.txt'"));

            // A procedure outside the list is answered with status 400.
            var refused = Assert.IsType<ObjectResult>(controller.Put("pNoListado"));
            Assert.Equal(400, refused.StatusCode);
        }
    }
}
