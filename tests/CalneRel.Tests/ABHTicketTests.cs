/*
 * Integration tests for the app's api/ABHTicket endpoints and its hosted ABHTicketService, run
 * against a local ABH process that ABHTicketStub starts once per class with the client id and
 * secret of the ABHTicket row. The constructor points that row's endpoints at the process and
 * builds a logged-in client of the app. Send, Ok and BadRequest wrap every call. Results are
 * checked both through the API's own reads of the ABH data and in the ABHTicket_ tables through
 * Psql. Tests that change rows, settings or environment variables undo the change in finally
 * blocks, so that later tests in the "Api" collection start from the same data.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalneRel.Tests;

/// <summary>The ABH Ticket stand-in (stubs/ABH) for the class, with the credentials of the ABHTicket row of 90_abhticket.sql.</summary>
public sealed class ABHTicketStub : IDisposable
{
    public int Port { get; } = ApiFixture.FreePort();
    private readonly Process _process;

    /// <summary>
    /// These credentials match the ClientSecret of the ABHTicket row; RefusedTokenStopsTheCall
    /// changes the secret and puts 'ticket-secret' back.
    /// </summary>
    public ABHTicketStub() => _process = ApiFixture.StartProcess("dotnet", $"run --project stubs/ABH -- {Port} calnerel-ticket ticket-secret", "listening on");

    /// <summary>
    /// Kill(true) ends the process tree, because dotnet run runs the program as a child process.
    /// </summary>
    public void Dispose() => _process.Kill(true);
}

/// <summary>ABH Ticket jobs (api/ABHTicket/...) against the ABH Ticket stand-in and the stand-in database, and the hosted ABHTicketService.</summary>
[Collection("Api")]
public class ABHTicketTests : IClassFixture<ABHTicketStub>
{
    private readonly ApiFixture _fixture;
    private readonly HttpClient _client;
    private readonly ABHTicketStub _stub;

    public ABHTicketTests(ApiFixture fixture, ABHTicketStub stub)
    {
        _fixture = fixture;
        _stub = stub;
        _client = fixture.Client("ana", "Ana.1234");
        // Only the endpoints change. The ClientSecret stays as the database holds it.
        fixture.Psql($"UPDATE ABH_Integraciones SET EndPointEntorno = 'http://127.0.0.1:{stub.Port}', EndPointLogin = 'http://127.0.0.1:{stub.Port}' WHERE IdAplicacion = 'ABHTicket'");
    }

    private async Task<(HttpStatusCode Status, JToken Body)> Send(HttpMethod method, string url, object? body = null)
    {
        // The URL is relative to api/ABHTicket/, and a body, when given, is sent as JSON.
        var request = new HttpRequestMessage(method, "api/ABHTicket/" + url) { Content = body == null ? null : JsonContent.Create(body) };
        var response = await _client.SendAsync(request);
        string text = await response.Content.ReadAsStringAsync();
        // Text starting with { or [ is parsed. Anything else is wrapped as a JValue, so callers
        // can still read it as text. For example, GastoImagen answers a quoted JSON string, so its
        // caller trims the quotes itself.
        return (response.StatusCode, text.StartsWith("{") || text.StartsWith("[") ? JToken.Parse(text) : new JValue(text));
    }

    private async Task<JToken> Ok(HttpMethod method, string url, object? body = null)
    {
        var (status, result) = await Send(method, url, body);
        // On failure, the message holds the URL, the status and the body.
        Assert.True(status == HttpStatusCode.OK, $"{url}: {status} {result}");
        return result;
    }

    private async Task<string> BadRequest(HttpMethod method, string url, object? body = null)
    {
        var (status, result) = await Send(method, url, body);
        Assert.True(status == HttpStatusCode.BadRequest, $"{url}: {status} {result}");
        // Refusals carry their text in the "result" field.
        return result["result"]!.ToString();
    }

    /// <summary>
    /// Creates a value for field client in company 11 and returns the id that ABH gives it. Each
    /// test passes its own label and value.
    /// </summary>
    private async Task<int> NuevoValor(string label, string value) =>
        (int)(await Ok(HttpMethod.Post, "CrearValor/client", new { companyId = "11", label, value }))["id"]!;

    // Jobs

    [Fact]
    public async Task GastosOfTheLastDaysBecomeErpExpensesDocumentsAndInvoices()
    {
        // The range runs from 30 days back through today, in yyyy-MM-dd.
        string desde = DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd"), hasta = DateTime.Today.ToString("yyyy-MM-dd");
        Assert.Equal("Acción realizada con éxito", (await Ok(HttpMethod.Get, $"Gastos?status=1&date_min={desde}&date_max={hasta}"))["result"]!.ToString());

        // Psql joins columns with | and rows with \n. An empty column, such as the second
        // expense's missing project, leaves a trailing |.
        Assert.Equal("exp-1001|24.5000|Restaurante Gure Etxea|9003|P001\nexp-1002|118.0000|Hotel Abando|9002|",
            _fixture.Psql("SELECT e.IdTicketGasto, e.Importe, e.Descrip, e.IdCliente, e.IdProyecto FROM ABHTicket_ERPGastos e WHERE e.IdTicketGasto IN ('exp-1001', 'exp-1002') ORDER BY 1"));
        Assert.Equal("0|t\n1|f", _fixture.Psql("SELECT TypeId, Facturable FROM ABHTicket_Gastos WHERE IdTicketGasto IN ('exp-1001', 'exp-1002') ORDER BY 1"));
        // Only the second expense becomes an invoice, and this query has no filter. For this
        // reason GastoInvoiceWithoutImageBecomesAnErpInvoice deletes its own invoice row
        // afterwards.
        Assert.Equal("exp-1002|B48333444|F-2026-118", _fixture.Psql("SELECT IdTicketGasto, CIF, NumFactura FROM ABHTicket_ERPFacturas"));
        foreach (string documento in _fixture.Psql("SELECT PathFichero || '/' || Documento FROM ABHTicket_Documentos WHERE IdTicketGasto IN ('exp-1001', 'exp-1002')").Split('\n'))
        {
            // Each stored document must begin with the PNG signature: 0x89 followed by 'P', 'N',
            // 'G'.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(documento).Take(4));
        }
    }

    [Fact]
    public async Task GastoOfAnotherStatusIsStoredTwiceAsOneRowWithoutDocument()
    {
        // The expense is loaded twice. count(*) OVER () equal to 1 shows that the second load
        // updated the row instead of adding one.
        await Ok(HttpMethod.Get, "Gasto?id=exp-1003");
        await Ok(HttpMethod.Get, "Gasto?id=exp-1003");

        Assert.Equal("0|190.0000|1", _fixture.Psql("SELECT StatusId, Distance, count(*) OVER () FROM ABHTicket_Gastos WHERE IdTicketGasto = 'exp-1003'"));
        Assert.Equal("38.0000", _fixture.Psql("SELECT Importe FROM ABHTicket_ERPGastos WHERE IdTicketGasto = 'exp-1003'"));
        // An expense of this status gets ERP rows but no document.
        Assert.Equal("0", _fixture.Psql("SELECT count(*) FROM ABHTicket_Documentos WHERE IdTicketGasto = 'exp-1003'"));
    }

    [Fact]
    public async Task GastoInvoiceWithoutImageBecomesAnErpInvoice()
    {
        try
        {
            await Ok(HttpMethod.Get, "Gasto?id=exp-1005");
            Assert.Equal("exp-1005|B48777888|F-2026-064", _fixture.Psql("SELECT IdTicketGasto, CIF, NumFactura FROM ABHTicket_ERPFacturas WHERE IdTicketGasto = 'exp-1005'"));
        }
        finally
        {
            // The invoice row is removed even if the test fails, so that the unfiltered invoice
            // check in the first test still finds one row.
            _fixture.Psql("DELETE FROM ABHTicket_ERPFacturas WHERE IdTicketGasto = 'exp-1005'");
        }
    }

    [Fact]
    public async Task GastoImagenIsTheImageInBase64()
    {
        // The remote path contains slashes, so it is escaped as a query value.
        var (status, body) = await Send(HttpMethod.Get, "GastoImagen?remoteUri=" + Uri.EscapeDataString("tickets/10/exp-1002.png"));
        Assert.Equal(HttpStatusCode.OK, status);
        // Byte 1 of a PNG file is 'P'. The decoded image must therefore be the PNG itself.
        Assert.Equal((byte)'P', Convert.FromBase64String(body.ToString().Trim('"'))[1]);
    }

    [Fact]
    public async Task UsuariosAreStored()
    {
        await Ok(HttpMethod.Get, "Usuarios");
        Assert.Equal("1|Integración ERP\n2|Lucía Pardo\n3|Íñigo Sáez", _fixture.Psql("SELECT IdTicketUsuario, Nombre FROM ABHTicket_Usuarios ORDER BY 1"));
    }

    [Fact]
    public async Task UsuarioIsStored()
    {
        // The row is deleted first, so the row checked below can only come from this call.
        _fixture.Psql("DELETE FROM ABHTicket_Usuarios WHERE IdTicketUsuario = 3");
        await Ok(HttpMethod.Get, "Usuario?id=3");
        Assert.Equal("inigo@calnerel.example|2|EMP-3", _fixture.Psql("SELECT Email, IdEstado, CustomId FROM ABHTicket_Usuarios WHERE IdTicketUsuario = 3"));
    }

    [Fact]
    public async Task UsuarioActualIsTheIntegrationUser()
    {
        Assert.Equal("1", (await Ok(HttpMethod.Get, "UsuarioActual"))["result"]!.ToString());
    }

    [Fact]
    public async Task EmpresasOfTheUserAreStored()
    {
        // The table is emptied first, so both companies must come from this call.
        _fixture.Psql("DELETE FROM ABHTicket_Empresas");
        await Ok(HttpMethod.Get, "Empresas?userId=1");
        Assert.Equal("10|Calnerel Norte SL|Bilbao|25\n11|Calnerel Sur SL|Sevilla|10", _fixture.Psql("SELECT IdTicketEmpresa, Nombre, Ciudad, UsuariosMaximos FROM ABHTicket_Empresas ORDER BY 1"));
    }

    [Fact]
    public async Task CategoriasAreStoredAsExpenseTypes()
    {
        await Ok(HttpMethod.Get, "Categorias");
        // Top-level categories have no parent, which leaves an empty column between the two |.
        Assert.Equal("21|Comidas||t\n22|Alojamiento||t\n23|Kilometraje|21|f", _fixture.Psql("SELECT IdTicketTipoGasto, Nombre, IdTicketTipoGastoPadre, Liquidable FROM ABHTicket_TiposGasto ORDER BY 1"));
    }

    [Fact]
    public async Task FormasPagoAreStored()
    {
        await Ok(HttpMethod.Get, "FormasPago");
        Assert.Equal("31|Tarjeta de empresa|10\n32|Efectivo|11", _fixture.Psql("SELECT IdTicketFormaPago, Nombre, IdTicketEmpresa FROM ABHTicket_FormasPago ORDER BY 1"));
    }

    [Fact]
    public async Task CentrosCosteAreStored()
    {
        await Ok(HttpMethod.Get, "CentrosCoste");
        Assert.Equal("41|CC-ADM|t|f\n42|CC-COM|f|t", _fixture.Psql("SELECT IdTicketCentroCoste, Codigo, Activo, Global FROM ABHTicket_CentrosCoste ORDER BY 1"));
    }

    [Fact]
    public async Task ValoresOfAField()
    {
        // Every item in data must belong to the field asked for.
        var data = (await Ok(HttpMethod.Get, "Valores?fieldId=project"))["data"]!;
        Assert.Contains(data, v => (string)v["value"]! == "P001" && (string)v["label"]! == "Nave Zorrotza");
        Assert.All(data, v => Assert.Equal("project", (string)v["field"]!));
    }

    [Fact]
    public async Task ValorOfACompany()
    {
        var valor = await Ok(HttpMethod.Get, "Valor?companyId=10&fieldId=project&id=601");
        Assert.Equal(10, (int)valor["company_id"]!);
        Assert.Equal("P001", (string)valor["value"]!);
    }

    [Fact]
    public async Task CrearValorCreatesAnActiveValue()
    {
        // The double quotes must survive the trip to ABH and back.
        int id = await NuevoValor("Hierros \"Ugarte\"", "9010");
        var valor = await Ok(HttpMethod.Get, $"Valor?companyId=11&fieldId=client&id={id}");
        Assert.Equal("Hierros \"Ugarte\"", (string)valor["label"]!);
        Assert.True((bool)valor["active"]!);
    }

    [Fact]
    public async Task ActualizarValorChangesLabelAndValue()
    {
        int id = await NuevoValor("Pinturas Egia", "9011");
        // PUT answers the updated value, and its label and value must both be the new ones.
        var valor = await Ok(HttpMethod.Put, $"ActualizarValor?companyId=11&fieldId=client&id={id}", new { companyId = "11", label = "Pinturas Egia S.A.", value = "9012" });
        Assert.Equal("Pinturas Egia S.A.|9012", $"{valor["label"]}|{valor["value"]}");
    }

    [Fact]
    public async Task ActualizarValorKeepsQuotesAndBackslashes()
    {
        int id = await NuevoValor("Barnices Egia", "9015");
        // Both the quotes and the backslash must come back as they were sent.
        var valor = await Ok(HttpMethod.Put, $"ActualizarValor?companyId=11&fieldId=client&id={id}", new { companyId = "11", label = "Barnices \"Egia\" C\\B", value = "9015" });
        Assert.Equal("Barnices \"Egia\" C\\B", (string)valor["label"]!);
    }

    [Fact]
    public async Task DesactivarValorAndActivarValor()
    {
        int id = await NuevoValor("Transportes Ochoa", "9013");
        // The PATCH reply shows the value inactive, and a later GET reads the same. ActivarValor
        // then turns it back.
        Assert.False((bool)(await Ok(HttpMethod.Patch, $"DesactivarValor?companyId=11&fieldId=client&id={id}"))["active"]!);
        Assert.False((bool)(await Ok(HttpMethod.Get, $"Valor?companyId=11&fieldId=client&id={id}"))["active"]!);
        Assert.True((bool)(await Ok(HttpMethod.Patch, $"ActivarValor?companyId=11&fieldId=client&id={id}"))["active"]!);
    }

    [Fact]
    public async Task EliminarValorRemovesIt()
    {
        int id = await NuevoValor("Recambios Uribe", "9014");
        // Once the value is deleted, reading it gives status 400 with ABH's not-found text.
        Assert.Equal("Registro eliminado correctamente.", (await Ok(HttpMethod.Delete, $"EliminarValor?companyId=11&fieldId=client&id={id}"))["result"]!.ToString());
        Assert.Equal($"Value {id} of field client not found in company 11.", await BadRequest(HttpMethod.Get, $"Valor?companyId=11&fieldId=client&id={id}"));
    }

    [Fact]
    public async Task SincronizarValoresOfClientsCarriesOutEveryOperation()
    {
        Assert.Equal("Acción ejecutada correctamente.", (await Ok(HttpMethod.Post, "SincronizarValores", new { fieldId = "client" }))["result"]!.ToString());

        // Every active ERP client is in both companies; in company 10, 9003 was renamed, 9001 disabled and 9005 deleted.
        Assert.Equal("0", _fixture.Psql("SELECT count(*) FROM Clientes c CROSS JOIN (VALUES (10), (11)) e (Id) LEFT JOIN ABHTicket_Clientes t ON t.IdCliente = c.IdCliente AND t.IdTicketEmpresa = e.Id " +
            "WHERE c.Activo AND (t.IdTicketCliente IS NULL OR t.Cliente <> c.Nombre OR NOT t.Activo OR t.Mensaje IS NOT NULL)"));
        // In company 10, 9001 stays but is inactive, 9003 carries the new name, and no row is left
        // between 9001 and 9005 beyond these three.
        Assert.Equal("9001|Frutas Olano|f\n9002|Bodegas Lezama|t\n9003|Talleres Uribe S.L.|t",
            _fixture.Psql("SELECT IdCliente, Cliente, Activo FROM ABHTicket_Clientes WHERE IdTicketEmpresa = 10 AND IdCliente BETWEEN 9001 AND 9005 ORDER BY 1"));
        // On the ABH side, value 501 has the new label, 502 is inactive, 503 is gone, and company
        // 11 now has 9002.
        var valores = (await Ok(HttpMethod.Get, "Valores?fieldId=client"))["data"]!;
        Assert.Contains(valores, v => (int)v["id"]! == 501 && (string)v["label"]! == "Talleres Uribe S.L.");
        Assert.Contains(valores, v => (int)v["id"]! == 502 && !(bool)v["active"]!);
        Assert.DoesNotContain(valores, v => (int)v["id"]! == 503);
        Assert.Contains(valores, v => (int)v["company_id"]! == 11 && (string)v["value"]! == "9002");
    }

    [Fact]
    public async Task SincronizarValoresOfProjectsGoesOnPastACompanyWithNothingToDo()
    {
        // The value created in company 11 gets an id from ABH that the test cannot know in
        // advance. The check below therefore shows any id above 603 as 'new'.
        await Ok(HttpMethod.Post, "SincronizarValores", new { fieldId = "project" });

        // Company 10 has nothing to synchronise; in company 11 P001 is created and P002 activated.
        Assert.Equal("P001|10|t|601\nP001|11|t|new\nP002|10|t|603\nP002|11|t|602",
            _fixture.Psql("SELECT IdProyecto, IdTicketEmpresa, Activo, CASE WHEN IdTicketProyecto > 603 THEN 'new' ELSE IdTicketProyecto::text END FROM ABHTicket_Proyectos ORDER BY 1, 2"));
    }

    [Fact]
    public async Task SincronizarRunsEveryStep()
    {
        // Both tables are emptied, so Sincronizar must fill them again. "2|2|3|4" counts
        // companies, cost centres, users and projects.
        _fixture.Psql("DELETE FROM ABHTicket_Empresas; DELETE FROM ABHTicket_CentrosCoste");
        Assert.Equal("Acción ejecutada correctamente.", (await Ok(HttpMethod.Post, "Sincronizar"))["result"]!.ToString());
        Assert.Equal("2|2|3|4", _fixture.Psql("SELECT (SELECT count(*) FROM ABHTicket_Empresas), (SELECT count(*) FROM ABHTicket_CentrosCoste), (SELECT count(*) FROM ABHTicket_Usuarios), (SELECT count(*) FROM ABHTicket_Proyectos)"));
        // After a full sync, every client row has an ABH id and no error message.
        Assert.Equal("0", _fixture.Psql("SELECT count(*) FROM ABHTicket_Clientes WHERE IdTicketCliente IS NULL OR Mensaje IS NOT NULL"));
    }

    [Fact]
    public async Task ServiceDoesARoundByItself()
    {
        // The tables are emptied, so anything in them afterwards comes from the service's round.
        _fixture.Psql("DELETE FROM ABHTicket_Empresas; DELETE FROM ABHTicket_ERPGastos; DELETE FROM ABHTicket_Gastos");
        // The double underscore makes this variable the configuration key
        // ABHTicket:MinutesCheckTicket. It is set before CreateClient builds the second host, so
        // that host reads it.
        Environment.SetEnvironmentVariable("ABHTicket__MinutesCheckTicket", "1");
        // A second start of the app, with the service on: its first round starts at once.
        var app = _fixture.Factory.WithWebHostBuilder(_ => { });
        try
        {
            // CreateClient starts the host. The client itself is not needed, because the test only
            // watches the database.
            app.CreateClient().Dispose();
            Environment.SetEnvironmentVariable("ABHTicket__MinutesCheckTicket", null);

            // One round: logs in as UsuarioAPI, synchronises (companies...), fetches the confirmed expenses of the last 30 days, logs out.
            string seen = "";
            // Polls every 500 ms, for at most 60 s, until the round has left its mark.
            for (var reloj = Stopwatch.StartNew(); reloj.Elapsed < TimeSpan.FromSeconds(60); await Task.Delay(500))
            {
                seen = _fixture.Psql("SELECT (SELECT count(*) FROM ABHTicket_Empresas) || '|' || coalesce((SELECT string_agg(IdTicketGasto, ',' ORDER BY IdTicketGasto) FROM ABHTicket_ERPGastos), '') || '|' || " +
                    "(SELECT count(*) FROM Ahora_Sesion WHERE IdAplic = 'ABHTicket')");
                // The expected text means two companies, both confirmed expenses of the last 30
                // days, and no Ahora_Sesion row left for ABHTicket, which shows the round logged
                // out.
                if (seen == "2|exp-1001,exp-1002|0") break;
            }
            Assert.Equal("2|exp-1001,exp-1002|0", seen);
        }
        finally
        {
            // The variable is also cleared here in case the host failed before the reset above.
            Environment.SetEnvironmentVariable("ABHTicket__MinutesCheckTicket", null);
            app.Dispose();
            // Gives the service locator back to the fixture's app after the second app is
            // disposed.
            ApiObjects.RenraviaServiceLocator.Current = _fixture.Factory.Services;
        }
    }

    [Fact]
    public async Task ServiceGoesOnWhenItsUserIsNoEmployee()
    {
        // Sets the service's user to 'sa', with its password encrypted by ApiEncryption the way
        // the row stores it.
        _fixture.Psql($"UPDATE ABH_Integraciones SET UsuarioAPI = 'sa', PasswordAPI = '{new ApiObjects.ApiEncryption().AESEncrypt("calnerel", false)}' WHERE IdAplicacion = 'ABHTicket'");
        var app = _fixture.Factory.WithWebHostBuilder(b => b.UseSetting("ABHTicket:MinutesCheckTicket", "1"));
        try
        {
            // Its first round starts at once: the login is refused, and the round ends there.
            var appClient = app.CreateClient();
            // A fixed wait for the first round. The app must still answer after that round ends at
            // the refused login.
            await Task.Delay(5000);
            Assert.Equal(HttpStatusCode.OK, (await appClient.GetAsync("api/utils/alive")).StatusCode);
        }
        finally
        {
            app.Dispose();
            ApiObjects.RenraviaServiceLocator.Current = _fixture.Factory.Services;
            // Puts back the user and the stored password that the other tests log in with.
            _fixture.Psql("UPDATE ABH_Integraciones SET UsuarioAPI = 'ana', PasswordAPI = 'SUyj3bujBz0eqISqdjqodQ==' WHERE IdAplicacion = 'ABHTicket'");
        }
    }

    // Rules and error paths

    [Fact]
    public async Task UnknownIdsAndFieldsAnswerTheApiTitle()
    {
        // For unknown ids and fields, the app passes on ABH's error title as the result.
        Assert.Equal("Expense exp-9999 not found.", await BadRequest(HttpMethod.Get, "Gasto?id=exp-9999"));
        Assert.Equal("User 99 not found.", await BadRequest(HttpMethod.Get, "Usuario?id=99"));
        Assert.Equal("Field cost not found.", await BadRequest(HttpMethod.Get, "Valores?fieldId=cost"));
        Assert.Equal("Value 501 of field client not found in company 11.", await BadRequest(HttpMethod.Patch, "DesactivarValor?companyId=11&fieldId=client&id=501"));
        Assert.Equal("Value 9999 of field client not found in company 10.", await BadRequest(HttpMethod.Delete, "EliminarValor?companyId=10&fieldId=client&id=9999"));
        // Company 77 is refused with status 400 and this title.
        Assert.Equal("One or more validation errors occurred.", await BadRequest(HttpMethod.Post, "CrearValor/client", new { companyId = "77", label = "Sin empresa", value = "9099" }));
        // An unknown sync field is refused by the app itself.
        Assert.Equal("Operación de sincronización cost no contemplada.", await BadRequest(HttpMethod.Post, "SincronizarValores", new { fieldId = "cost" }));
    }

    [Fact]
    public async Task GastoWhoseImageIsMissingKeepsTheErpExpenseAndRecordsTheError()
    {
        // The missing image turns the call into a 400 with the general message. The ERP expense is
        // still kept, the error goes to Mensaje, and no document is written.
        Assert.Equal("Acción ejecutada con errores. Revise el mantenimiento para consultar los errores.", await BadRequest(HttpMethod.Get, "Gasto?id=exp-1004"));
        Assert.Equal("Error creando documento: Image not found.", _fixture.Psql("SELECT Mensaje FROM ABHTicket_Gastos WHERE IdTicketGasto = 'exp-1004'"));
        Assert.Equal("12.0000", _fixture.Psql("SELECT Importe FROM ABHTicket_ERPGastos WHERE IdTicketGasto = 'exp-1004'"));
        Assert.Equal("0", _fixture.Psql("SELECT count(*) FROM ABHTicket_Documentos WHERE IdTicketGasto = 'exp-1004'"));
    }

    [Fact]
    public async Task FailedSyncOperationIsRecordedAndGatheredBySincronizar()
    {
        // The sync tries to delete this row's ABH value 599, which company 10 does not have, and
        // records the failure in Mensaje.
        _fixture.Psql("INSERT INTO ABHTicket_Clientes VALUES (9099, 10, 'Cliente antiguo', 599, true, true, '2026-11-01', NULL)");
        try
        {
            Assert.Equal("Acción ejecutada con errores. Revise el mantenimiento para consultar los errores.", await BadRequest(HttpMethod.Post, "SincronizarValores", new { fieldId = "client" }));
            Assert.Equal("Error eliminando: Value 599 of field client not found in company 10.", _fixture.Psql("SELECT Mensaje FROM ABHTicket_Clientes WHERE IdCliente = 9099"));

            // Sincronizar still answers 200, but its result starts with the client sync error and
            // says nothing about projects.
            string result = (await Ok(HttpMethod.Post, "Sincronizar"))["result"]!.ToString();
            Assert.StartsWith("Se ha producido un error sincronizando los clientes.", result);
            Assert.DoesNotContain("proyectos", result);
        }
        finally
        {
            // The inserted row is removed even if an assertion fails.
            _fixture.Psql("DELETE FROM ABHTicket_Clientes WHERE IdCliente = 9099");
        }
    }

    [Fact]
    public async Task RefusedTokenStopsTheCall()
    {
        // With the wrong secret, the token request is refused, and the call stops with a result
        // that starts with "ABH GetToken:".
        _fixture.Psql("UPDATE ABH_Integraciones SET ClientSecret = 'otro' WHERE IdAplicacion = 'ABHTicket'");
        try
        {
            Assert.StartsWith("ABH GetToken:", await BadRequest(HttpMethod.Get, "Usuarios"));
        }
        finally
        {
            _fixture.Psql("UPDATE ABH_Integraciones SET ClientSecret = 'ticket-secret' WHERE IdAplicacion = 'ABHTicket'");
        }
    }
}
