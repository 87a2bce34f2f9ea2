/*
 * Integration tests for the app's api/ABHSign endpoints (Firmar, Consultar, Creditos) and for its
 * hosted refresh of pending signatures, run against a local ABH web API process that ABHStandIn
 * starts once per class from stubs/ABH. Each test's constructor points the ABHSign row of
 * ABH_Integraciones at that process and makes sure the PATHFICHEROS folder exists. A test then
 * sends documents through the app's HTTP client, answers them on the ABH side with Answer, and
 * checks the ABHsign rows and written files through the fixture's Psql. Credits are read straight
 * from the ABH process, and each successful sending spends one. The "Api" collection keeps these
 * tests from running in parallel with the other API tests that change the same rows.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalneRel.Tests;

/// <summary>The ABH web API stand-in (stubs/ABH), started once for the ABH Sign tests.</summary>
public sealed class ABHStandIn : IDisposable
{
    /// <summary>
    /// ClientId and ClientSecret go on the process's command line, and the test constructor also
    /// writes ClientSecret into ABH_Integraciones, so the app and the tests authenticate with the
    /// same pair. Tenant is the first path segment of every ABH URL.
    /// </summary>
    public const string ClientId = "calnerel", ClientSecret = "calnerel-secret", Tenant = "calnerel";
    public int Port { get; } = ApiFixture.FreePort();
    public string Url => $"http://127.0.0.1:{Port}";
    private readonly Process _process;

    /// <summary>
    /// The process gets the port and the client credentials as its arguments; IClassFixture builds
    /// this once for the class and disposes it after the last test.
    /// </summary>
    public ABHStandIn() => _process = ApiFixture.StartProcess("dotnet", $"run --project stubs/ABH -- {Port} {ClientId} {ClientSecret}", "listening on");

    /// <summary>Calls the stand-in as an ABH client: a token from its token endpoint, then the call under the tenant.</summary>
    public async Task<JObject> Call(HttpMethod method, string path)
    {
        // A new client for each call, so the Basic header of the token request and the Bearer
        // header of the call never carry over between calls.
        using var http = new HttpClient();
        // The token request authenticates with HTTP Basic over "ClientId:ClientSecret", UTF-8
        // encoded and then Base64 encoded, and asks for the client_credentials grant with scope
        // sign.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ClientId}:{ClientSecret}")));
        var token = JObject.Parse(await (await http.PostAsync($"{Url}/{Tenant}/oauth2/token",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "client_credentials", ["scope"] = "sign" }))).Content.ReadAsStringAsync());
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token["access_token"]!.ToString());
        var response = await http.SendAsync(new HttpRequestMessage(method, $"{Url}/{Tenant}/api/v1/{path}"));
        // A failing status fails the calling test, and the message names the method, the path and
        // the status.
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {response.StatusCode}");
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>The signer's answer to a kept document: Sign or Reject.</summary>
    public Task<JObject> Answer(string idSign, string accion) => Call(HttpMethod.Post, $"Sign/Documents/{idSign}/{accion}");

    /// <summary>
    /// Kill(true) also ends child processes, and dotnet run starts the built program as a child of
    /// itself.
    /// </summary>
    public void Dispose() => _process.Kill(true);
}

[Collection("Api")]
public class ABHSignTests : IClassFixture<ABHStandIn>
{
    /// <summary>
    /// This is a minimal PDF text. Documento appends the document name to it, so each sent content
    /// differs, and AssertFirmado looks for that same text at the start of the signed file.
    /// </summary>
    private const string Pdf = "%PDF-1.4\n1 0 obj << /Type /Catalog >> endobj\ntrailer << /Root 1 0 R >>\n%%EOF\n";
    private readonly ApiFixture _fixture;
    private readonly ABHStandIn _abh;
    /// <summary>
    /// The configured folder is kept so that the missing-folder test can put it back.
    /// </summary>
    private readonly string _pathFicheros;

    public ABHSignTests(ApiFixture fixture, ABHStandIn abh)
    {
        _fixture = fixture;
        _abh = abh;
        // xUnit builds a new instance for each test, so this update runs before every test. It
        // restores the endpoints and the secret even after a test has set ClientSecret to 'otro'.
        _fixture.Psql($"UPDATE ABH_Integraciones SET EndPointEntorno='{abh.Url}', EndPointLogin='{abh.Url}', ClientSecret='{ABHStandIn.ClientSecret}' WHERE IdAplicacion='ABHSign'");
        _pathFicheros = _fixture.Psql("SELECT Valor FROM Lornevan_Configuracion WHERE Parametro='PATHFICHEROS' AND IdDelegacion=-1");
        // The folder must exist, or Firmar refuses the document with the PATHFICHEROS message.
        Directory.CreateDirectory(_pathFicheros);
    }

    /// <summary>
    /// The defaults describe a valid request. The named arguments spoil one field at a time:
    /// telefono null, sizeX 0, or contenido that is not Base64. Otherwise the content is the Base64
    /// of Pdf followed by the name, in UTF-8.
    /// </summary>
    private static object Documento(string nombre, int idDocObjeto, string objetoDocumento = "CONTRATO", string telefono = "600000001", int sizeX = 120, string contenido = null) => new
    {
        IdSignObjetoDocumento = objetoDocumento, Objeto = "Clientes", IdDocObjeto = idDocObjeto, NombreDocumento = nombre,
        ContenidoDocumento = contenido ?? Convert.ToBase64String(Encoding.UTF8.GetBytes(Pdf + nombre)), Empresa = "Calnerel SL",
        EmailAsunto = "Documento para firmar", EmailCuerpo = "Le enviamos el documento para su firma.",
        Firmantes = new[] { new { NombreFirmante = "Ana Ruiz", NumeroTelefono = telefono, Email = "ana@example.com", Pagina = "1", PosicionX = 10, PosicionY = 20, SizeX = sizeX, SizeY = 40 } }
    };

    /// <summary>
    /// With no body, the request is posted without content; otherwise the body is sent as JSON. The
    /// reply must be JSON, and its "message" field is returned, or null when the field is absent.
    /// </summary>
    private static async Task<(HttpStatusCode Status, string Message)> Send(HttpClient client, string path, object body = null)
    {
        var response = body == null ? await client.PostAsync(path, null) : await client.PostAsJsonAsync(path, body);
        return (response.StatusCode, JObject.Parse(await response.Content.ReadAsStringAsync())["message"]?.ToString());
    }

    /// <summary>Sends the document through api/ABHSign/Firmar and gives the IdSign its pABHSign_Crear row holds.</summary>
    private async Task<string> Firmar(HttpClient client, string nombre, int idDocObjeto, string objetoDocumento = "CONTRATO")
    {
        var (status, message) = await Send(client, "api/ABHSign/Firmar", Documento(nombre, idDocObjeto, objetoDocumento));
        Assert.True(status == HttpStatusCode.OK, message);
        Assert.Equal("Documento enviado correctamente.", message);
        // The IdSign is read back by Objeto and IdDocObjeto. Each test therefore uses IdDocObjeto
        // numbers that no other test uses, so the lookup finds one row.
        return _fixture.Psql($"SELECT IdSign FROM ABHsign WHERE Objeto='Clientes' AND IdDocObjeto={idDocObjeto}");
    }

    /// <summary>
    /// Blocks on the ABH call and reads creditsNumber from the ABH side rather than through the
    /// app.
    /// </summary>
    private int Creditos() => (int)_abh.Call(HttpMethod.Get, "Credits/MyCredits").Result["creditsNumber"]!;

    [Fact]
    public async Task Firmar_SendsEachDocumentWithItsSignerAndRecordsIt()
    {
        var client = _fixture.Client();
        int creditos = Creditos();

        string contrato = await Firmar(client, "contrato-101.pdf", 101);
        string presupuesto = await Firmar(client, "presupuesto-102.pdf", 102, "PRESUPUESTO");

        Assert.NotEqual(contrato, presupuesto);
        // Psql gives the row as text. "0|CONTRATO" means state 0, still pending, joined with the
        // document type that was sent.
        Assert.Equal("0|CONTRATO", _fixture.Psql($"SELECT IdSignEstado || '|' || IdSignObjetoDocumento FROM ABHsign WHERE IdSign='{contrato}'"));
        Assert.Equal("0|PRESUPUESTO", _fixture.Psql($"SELECT IdSignEstado || '|' || IdSignObjetoDocumento FROM ABHsign WHERE IdSign='{presupuesto}'"));
        // Before anyone answers it, the ABH side keeps the document under its IdSign with status
        // "ready".
        var kept = await _abh.Call(HttpMethod.Get, $"Sign/Documents/{presupuesto}");
        Assert.Equal("presupuesto-102.pdf", kept["nombreDocumento"]!.ToString());
        Assert.Equal("ready", kept["status"]!.ToString());
        // Two successful sendings cost two credits.
        Assert.Equal(creditos - 2, Creditos());
    }

    [Fact]
    public async Task Firmar_SendsANameWithQuotesAsItIs()
    {
        // The double quotes in the name must reach ABH unchanged.
        string idSign = await Firmar(_fixture.Client(), "contrato \"Olano\" 801.pdf", 801);
        Assert.Equal("contrato \"Olano\" 801.pdf", (await _abh.Call(HttpMethod.Get, $"Sign/Documents/{idSign}"))["nombreDocumento"]!.ToString());
    }

    [Fact]
    public async Task Consultar_WritesSignedDocumentsAndMarksRejectedOnes()
    {
        var client = _fixture.Client();
        string firmado = await Firmar(client, "contrato-201.pdf", 201);
        string rechazado = await Firmar(client, "contrato-202.pdf", 202);
        string pendiente = await Firmar(client, "contrato-203.pdf", 203);
        // One document is signed and one rejected on the ABH side, and the third is left
        // unanswered, so a single Consultar meets all three cases.
        await _abh.Answer(firmado, "Sign");
        await _abh.Answer(rechazado, "Reject");

        var (status, message) = await Send(client, "api/ABHSign/Consultar");

        Assert.True(status == HttpStatusCode.OK, message);
        AssertFirmado(firmado, 201, "contrato-201.pdf");
        // A rejected signature gets state 2 and no IdGestDoc. COALESCE turns the null into '',
        // which gives "2||".
        Assert.Equal("2||", _fixture.Psql($"SELECT IdSignEstado || '|' || COALESCE(IdGestDoc::text, '') || '|' FROM ABHsign WHERE IdSign='{rechazado}'"));
        Assert.Contains("Firma rechazada.", _fixture.Psql($"SELECT Mensaje FROM ABHsign WHERE IdSign='{rechazado}'"));
        // An unanswered signature stays at state 0 and only gets a message.
        Assert.Equal("0", _fixture.Psql($"SELECT IdSignEstado FROM ABHsign WHERE IdSign='{pendiente}'"));
        Assert.Contains("Firma pendiente.", _fixture.Psql($"SELECT Mensaje FROM ABHsign WHERE IdSign='{pendiente}'"));
    }

    /// <summary>A signed document: state Firmado, its IdGestDoc the signed file, and the signed file and the evidence written where pABHSign_GenerarDocumento said.</summary>
    private void AssertFirmado(string idSign, int idDocObjeto, string nombre)
    {
        // State 1 is the signed state.
        Assert.Equal("1", _fixture.Psql($"SELECT IdSignEstado FROM ABHsign WHERE IdSign='{idSign}'"));
        // Psql separates rows with '\n'. Each row reads "IdGestDoc|path/Documento", ordered by
        // IdGestDoc, so the signed file comes first and the evidence second.
        var documentos = _fixture.Psql($"SELECT d.IdGestDoc || '|' || d.PathFichero || '/' || d.Documento FROM ABHsign_Documentos d WHERE d.Objeto='Clientes' AND d.IdDocObjeto={idDocObjeto} ORDER BY d.IdGestDoc").Split('\n');
        Assert.Equal(2, documentos.Length);
        // The IdGestDoc of the ABHsign row must be that of the signed file.
        Assert.Equal(_fixture.Psql($"SELECT IdGestDoc FROM ABHsign WHERE IdSign='{idSign}'"), documentos[0].Split('|')[0]);
        string firmado = File.ReadAllText(documentos[0].Split('|')[1]), evidencia = File.ReadAllText(documentos[1].Split('|')[1]);
        Assert.EndsWith($"Firmado_{nombre}", documentos[0]);
        // The signed file must start with the content that was sent and carry the signer's mark
        // after it.
        Assert.StartsWith(Pdf + nombre, firmado);
        Assert.Contains("signed by Ana Ruiz", firmado);
        Assert.EndsWith($"Certificado_{nombre}", documentos[1]);
        Assert.Contains(idSign, evidencia);
        Assert.Contains("signed by Ana Ruiz <ana@example.com>", evidencia);
    }

    [Fact]
    public async Task Creditos_GivesTheCreditsLeft()
    {
        var client = _fixture.Client();
        // The endpoint answers a JSON string, so the surrounding quotes are trimmed before
        // parsing.
        int antes = int.Parse((await client.GetStringAsync("api/ABHSign/Creditos")).Trim('"'));

        await Firmar(client, "contrato-301.pdf", 301);

        Assert.Equal(antes - 1, Creditos());
        Assert.Equal((antes - 1).ToString(), (await client.GetStringAsync("api/ABHSign/Creditos")).Trim('"'));
    }

    [Fact]
    public async Task HostedService_RefreshesPendingSignaturesByItself()
    {
        var client = _fixture.Client();
        string firmado = await Firmar(client, "contrato-401.pdf", 401);
        string rechazado = await Firmar(client, "contrato-402.pdf", 402);
        await _abh.Answer(firmado, "Sign");
        await _abh.Answer(rechazado, "Reject");
        // This row has an IdSign that ABH does not know. The refresh must move it to state 3.
        _fixture.Psql("INSERT INTO ABHsign (IdSign, IdSignEstado, IdSignObjetoDocumento, Objeto, IdDocObjeto, FechaFirma) VALUES ('desconocido-403', 0, 'CONTRATO', 'Clientes', 403, now())");

        // the app with the refresh on: its timer refreshes at start, then every minute
        var app = _fixture.Factory.WithWebHostBuilder(b => b.UseSetting("ABHSign:MinutesCheckSignStatus", "1"));
        try
        {
            var appClient = app.CreateClient();
            // Polls at most 60 times, 500 ms apart (about 30 s), until all three rows have left
            // state 0. The assertions that follow show what is still missing if the time runs out.
            for (int i = 0; i < 60 && _fixture.Psql("SELECT COUNT(*) FROM ABHsign WHERE IdDocObjeto IN (401, 402, 403) AND IdSignEstado <> 0") != "3"; i++) await Task.Delay(500);

            AssertFirmado(firmado, 401, "contrato-401.pdf");
            Assert.Equal("2", _fixture.Psql($"SELECT IdSignEstado FROM ABHsign WHERE IdSign='{rechazado}'"));
            Assert.Equal("3", _fixture.Psql("SELECT IdSignEstado FROM ABHsign WHERE IdSign='desconocido-403'"));
            // After the round, which includes the unknown document, the second app must still
            // answer.
            await Task.Delay(1000);
            Assert.Equal(HttpStatusCode.OK, (await appClient.GetAsync("api/utils/alive")).StatusCode);
        }
        finally
        {
            // Program.Main of the second app took the service locator: hand it back to the fixture's app
            app.Dispose();
            ApiObjects.RenraviaServiceLocator.Current = _fixture.Factory.Services;
        }
    }

    [Fact]
    public async Task Firmar_RefusesMissingFieldsAndAMissingFolderWithoutSending()
    {
        var client = _fixture.Client();
        int creditos = Creditos();

        // Both refusals come from the app's own field checks, with status 400.
        Assert.Equal((HttpStatusCode.BadRequest, "El número de teléfono del firmante es obligatorio."), await Send(client, "api/ABHSign/Firmar", Documento("contrato-501.pdf", 501, telefono: null)));
        Assert.Equal((HttpStatusCode.BadRequest, "El tamaño del campo de firma no es correcto."), await Send(client, "api/ABHSign/Firmar", Documento("contrato-501.pdf", 501, sizeX: 0)));
        // The configured folder is pointed at a subfolder that does not exist.
        _fixture.Psql($"UPDATE Lornevan_Configuracion SET Valor='{_pathFicheros}/no-existe' WHERE Parametro='PATHFICHEROS' AND IdDelegacion=-1");
        try
        {
            var (status, message) = await Send(client, "api/ABHSign/Firmar", Documento("contrato-501.pdf", 501));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.StartsWith("La ruta establecida en PATHFICHEROS", message);
        }
        finally
        {
            // The folder is restored in finally, so later tests see the real folder even if an
            // assertion above fails.
            _fixture.Psql($"UPDATE Lornevan_Configuracion SET Valor='{_pathFicheros}' WHERE Parametro='PATHFICHEROS' AND IdDelegacion=-1");
        }

        // No credit spent and no row written: all three refusals happen before anything reaches
        // ABH.
        Assert.Equal(creditos, Creditos());
        Assert.Equal("0", _fixture.Psql("SELECT COUNT(*) FROM ABHsign WHERE IdDocObjeto=501"));
    }

    [Fact]
    public async Task Firmar_GivesTheABHRefusalAndTheTokenRefusal()
    {
        var client = _fixture.Client();

        // Content that is not Base64 is answered with status 400 and this text.
        Assert.Equal((HttpStatusCode.BadRequest, "One or more validation errors occurred."),
            await Send(client, "api/ABHSign/Firmar", Documento("contrato-601.pdf", 601, contenido: "no es base64")));

        // With the wrong secret, the token request is refused. Its message comes through in the
        // reply, Creditos gives "0", and neither failed sending leaves a row.
        _fixture.Psql("UPDATE ABH_Integraciones SET ClientSecret='otro' WHERE IdAplicacion='ABHSign'");
        var (status, message) = await Send(client, "api/ABHSign/Firmar", Documento("contrato-602.pdf", 602));
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("Invalid client credentials.", message);
        Assert.Equal("0", (await client.GetStringAsync("api/ABHSign/Creditos")).Trim('"'));
        Assert.Equal("0", _fixture.Psql("SELECT COUNT(*) FROM ABHsign WHERE IdDocObjeto IN (601, 602)"));
    }

    [Fact]
    public async Task Consultar_MarksADocumentABHDoesNotKnowAsErroneoAndGoesOn()
    {
        var client = _fixture.Client();
        string firmado = await Firmar(client, "contrato-701.pdf", 701);
        await _abh.Answer(firmado, "Sign");
        // An unknown signature dated a day back.
        _fixture.Psql("INSERT INTO ABHsign (IdSign, IdSignEstado, IdSignObjetoDocumento, Objeto, IdDocObjeto, FechaFirma) VALUES ('desconocido-702', 0, 'CONTRATO', 'Clientes', 702, now() - interval '1 day')");

        var (status, message) = await Send(client, "api/ABHSign/Consultar");

        // Consultar reports the unknown signature with status 400 as "Firma <IdSign>: <ABH
        // message>", marks it with state 3, and still processes the signed document, as
        // AssertFirmado below shows.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Firma desconocido-702: Document not found.", message);
        Assert.Equal("3", _fixture.Psql("SELECT IdSignEstado FROM ABHsign WHERE IdSign='desconocido-702'"));
        Assert.Contains("Document not found.", _fixture.Psql("SELECT Mensaje FROM ABHsign WHERE IdSign='desconocido-702'"));
        AssertFirmado(firmado, 701, "contrato-701.pdf");
    }
}
