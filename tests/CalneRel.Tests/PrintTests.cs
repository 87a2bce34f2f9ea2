/*
 * Tests for printing, report listing and e-invoicing endpoints, driven through a separately
 * started print service process. PrintService is an xUnit class fixture: Start launches the stub
 * project once with the fixture's database name, connection string and a temporary folder, then
 * points the PATHFICHEROS configuration row at that folder so the API and the service share it;
 * Dispose kills the process tree and deletes the folder. PrintTests calls Start from its
 * constructor before each test, and the guard in Start keeps later calls from launching a second
 * process. The pipe test exercises StreamString and StreamByteArray framing directly, without the
 * API.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalneRel.Tests;

/// <summary>The print service stand-in (stubs/PrintService), started once for the print tests on the fixture's database.</summary>
public class PrintService : IDisposable
{
    /// <summary>
    /// A fresh temporary directory per fixture instance; it receives the printed PDFs and the
    /// e-invoice instruction file.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("calnerel-print").FullName;
    private Process _process;

    public void Start(ApiFixture api)
    {
        // xUnit builds a new test class instance per test, so Start is reached many times; only
        // the first call launches the process and updates the configuration.
        if (_process != null) return;
        _process = ApiFixture.StartProcess("dotnet", $"run --project stubs/PrintService -- {api.DbOptions.Database} \"{api.PgConnection}\" {Folder}", "listening on");
        api.Psql($"UPDATE Lornevan_Configuracion SET Valor = '{Folder}' WHERE Parametro = 'PATHFICHEROS'");
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, since dotnet run starts the service as a child
        // process.
        _process?.Kill(true);
        Directory.Delete(Folder, true);
    }
}

/// <summary>Printing and e-invoicing, through the print service stand-in and the SQL Server stand-in.</summary>
[Collection("Api")]
public class PrintTests : IClassFixture<PrintService>
{
    private readonly string _folder;
    private readonly HttpClient _client;

    public PrintTests(ApiFixture api, PrintService printService)
    {
        printService.Start(api);
        _folder = printService.Folder;
        _client = api.Client();
    }

    private Task<HttpResponseMessage> Post(string path, object body) => _client.PostAsJsonAsync("api/" + path, body);

    /// <summary>
    /// Awaits the call, requires 400 and checks that the JSON "message" property contains the given
    /// text.
    /// </summary>
    private static async Task AssertRefused(Task<HttpResponseMessage> call, string message)
    {
        var response = await call;
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains(message, JObject.Parse(await response.Content.ReadAsStringAsync())["message"]!.ToString());
    }

    [Fact]
    public async Task ImprimirDocumentoAnswersThePdfThePrintServiceLeft()
    {
        // With an explicit report the PDF text shows report, object and condition; without one the
        // report defaults to the object name plus .rpt and the condition becomes the document id.
        // An inactive report and a missing Objeto are both refused.
        var named = await Post("Print/ImprimirDocumento", new { Objeto = "Factura", Condicion = "IdDoc > 5", Informe = "FacturaValorada.rpt" });
        Assert.Equal("application/pdf", named.Content.Headers.ContentType!.MediaType);
        Assert.Contains("(FacturaValorada.rpt: Factura IdDoc > 5)", await named.Content.ReadAsStringAsync());
        var byDefault = await Post("Print/ImprimirDocumento", new { Objeto = "Factura", IdDocumento = 12 });
        Assert.StartsWith("%PDF", await byDefault.Content.ReadAsStringAsync());
        Assert.Contains("(Factura.rpt: Factura 12)", await byDefault.Content.ReadAsStringAsync());
        await AssertRefused(Post("Print/ImprimirDocumento", new { Objeto = "Factura", IdDocumento = 12, Informe = "FacturaAntigua.rpt" }), "no está activo");
        await AssertRefused(Post("Print/ImprimirDocumento", new { IdDocumento = 12 }), "No se ha establecido el tipo de documento a imprimir.");
    }

    [Fact]
    public async Task ServicioImpresionPrintsExportsAndInformsThroughThePipe()
    {
        string report = Path.Combine(_folder, "Factura.rpt");
        File.WriteAllText(report, "informe");
        // Accion 0 prints: the service leaves exactly one impreso_*.pdf in the shared folder and
        // the API answers true; Accion 1 exports and returns the PDF; Accion 2 informs, returning
        // printer name and report parameters.
        var printed = await Post("Print/ServicioImpresionImprimir", new { Fichero = report, NumeroCopias = 2, Accion = 0, ReportDocument = new { RecordSelectionFormula = "{Facturas.IdFactura} = 7" } });
        Assert.Equal("true", await printed.Content.ReadAsStringAsync());
        Assert.Contains("Factura.rpt {Facturas.IdFactura} = 7, 2 copias", File.ReadAllText(Directory.GetFiles(_folder, "impreso_*.pdf").Single()));

        var exported = await Post("Print/ServicioImpresionExportar", new { Fichero = report, NumeroCopias = 1, Accion = 1, ReportDocument = new { RecordSelectionFormula = "{Facturas.IdFactura} = 8" } });
        Assert.Equal("application/pdf", exported.Content.Headers.ContentType!.MediaType);
        Assert.Contains("Factura.rpt {Facturas.IdFactura} = 8, 1 copias", await exported.Content.ReadAsStringAsync());

        var parametros = new[] { new { Nombre = "Serie", Valor = "A" }, new { Nombre = "Ejercicio", Valor = "2026" } };
        var informed = JObject.Parse(await (await Post("Print/ServicioImpresionInformar", new { Fichero = report, Accion = 2, ReportDocument = new { PaperSize = 9, Parametros = parametros } })).Content.ReadAsStringAsync());
        Assert.Equal("PDF", informed["printerName"]!.ToString());
        Assert.Equal(["Serie", "Ejercicio"], informed["parametros"]!.Select(p => p["nombre"]!.ToString()));

        // Exportar refuses action 2 and a report file that does not exist.
        await AssertRefused(Post("Print/ServicioImpresionExportar", new { Fichero = report, Accion = 2 }), "Parámetro de accion del servicio incorrecto.");
        await AssertRefused(Post("Print/ServicioImpresionExportar", new { Fichero = report + ".no", Accion = 1 }), "No se encuentra el informe");
    }

    [Fact]
    public async Task PipeStringAndPdfAreReadWholeWhenTheyArriveInPieces()
    {
        // An anonymous pipe pair lets a background writer feed the reader in 1000-byte pieces 100
        // ms apart, so each read must keep waiting until its framed value is complete.
        using var server = new AnonymousPipeServerStream(PipeDirection.Out);
        using var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle);
        // 34 characters repeated 20 times gives a 680-character message with accented letters,
        // followed by 3000 bytes cycling A to Z, so the array spans several pieces.
        string mensaje = string.Concat(Enumerable.Repeat("Error en la fórmula de selección. ", 20));
        byte[] pdf = Enumerable.Range(0, 3000).Select(i => (byte)('A' + i % 26)).ToArray();
        // Both values are framed into one buffer in the order they are read back: string first,
        // then byte array.
        var framed = new MemoryStream();
        new StreamString(framed).WriteString(mensaje);
        new StreamByteArray(framed).WriteByteArray(pdf);
        var sending = Task.Run(async () =>
        {
            foreach (byte[] piece in framed.ToArray().Chunk(1000)) { server.Write(piece); await Task.Delay(100); }
        });

        Assert.Equal(mensaje, new StreamString(client).ReadString());
        Assert.Equal(pdf, new StreamByteArray(client).ReadByteArray());
        // Awaiting the writer surfaces any exception it threw.
        await sending;
    }

    [Fact]
    public async Task ObtenerInformesObjetoListsTheActiveReportsDefaultFirst()
    {
        var reports = JObject.Parse(await (await Post("Print/ObtenerInformesObjeto", new { Objeto = "Factura" })).Content.ReadAsStringAsync());
        // The active reports of Factura come back default first; an object without reports yields
        // JSON null for Informes rather than an empty list.
        Assert.Equal(["Factura.rpt", "FacturaValorada.rpt"], reports["Informes"]!["Informe"]!.Select(r => r["Listado"]!.ToString()));
        var none = JObject.Parse(await (await Post("Print/ObtenerInformesObjeto", new { Objeto = "Pedido" })).Content.ReadAsStringAsync());
        Assert.Equal(JTokenType.Null, none["Informes"]!.Type);
    }

    [Fact]
    public async Task EnviarEFacturaHandsTheInstructionToTheEInvoiceService()
    {
        // Two instructions are sent in order; the loop polls up to 50 times 100 ms until the
        // second appears in efactura.txt, then the file must hold both lines in sending order.
        foreach (string instruccion in new[] { "ENVIAR 2026/000123", "ENVIAR 2026/000124" })
            Assert.Equal(HttpStatusCode.OK, (await Post("EFactura/EnviarEFactura", new { ServidorServicio = ".", ServidorServicioNombre = "Ahora_Impresion", Instruccion = instruccion })).StatusCode);
        string file = Path.Combine(_folder, "efactura.txt");
        for (int i = 0; i < 50 && !(File.Exists(file) && File.ReadAllText(file).Contains("000124")); i++) await Task.Delay(100);
        Assert.Equal("ENVIAR 2026/000123\nENVIAR 2026/000124\n", File.ReadAllText(file));
        // An empty instruction is refused.
        await AssertRefused(Post("EFactura/EnviarEFactura", new { ServidorServicio = ".", ServidorServicioNombre = "Ahora_Impresion", Instruccion = "" }), "Instrucción de envío inválida.");
    }

    [Fact]
    public async Task CertificadosLocalesListsTheUsersStore()
    {
        // Two self-signed certificates, valid one day and carrying a DNS subject alternative name,
        // are added to the current user's personal store; the listing must report subject and that
        // DNS name, and the finally block removes them even if an assert fails.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        var certificates = new[] { "uno", "dos" }.Select(n =>
        {
            var request = new CertificateRequest($"CN=Prueba {n}", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName($"{n}.calne.test");
            request.CertificateExtensions.Add(names.Build());
            return request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        }).ToArray();
        try
        {
            foreach (var c in certificates) store.Add(c);
            var listed = JArray.Parse(await (await _client.PostAsync("api/EFactura/CertificadosLocales", null)).Content.ReadAsStringAsync());
            Assert.Contains(listed, c => c["subject"]!.ToString() == "CN=Prueba uno" && c["name"]!.ToString() == "uno.calne.test");
            Assert.Contains(listed, c => c["subject"]!.ToString() == "CN=Prueba dos" && c["name"]!.ToString() == "dos.calne.test");
        }
        finally
        {
            foreach (var c in certificates) store.Remove(c);
        }
    }

    [Theory]
    [InlineData("EstadoServicioEFactura"), InlineData("ArrancarServicioEFactura"), InlineData("DetenerServicioEFactura"), InlineData("ReiniciarServicioEFactura"), InlineData("FrecuenciaEFactura")]
    public async Task WindowsServiceControlIsRefusedHere(string action)
    {
        // Every service control action is refused with the status query error.
        await AssertRefused(Post("EFactura/" + action, new { ServidorServicio = ".", ServidorServicioNombre = "Ahora_Impresion" }), "Error consultando estado del servicio");
    }
}
