/*
 * Exercises the TicketBAI certificate endpoints end to end. Each test stores a PFX and a device
 * serial in TBAI_Certificados, and sometimes pending rows in vTBAI_Identificativo, through
 * fixture.Psql, then calls the API as that device and reads the rows back. Certificates come from
 * a CA made once per process and from leaves it signs, whose CN is the serial the server compares
 * with NumSerieEquipo. Most calls go through a second application factory whose configuration lets
 * the chain end in that unknown CA; the plain factory is used where the refusal itself is checked.
 * Tests that change shared configuration rows restore them in finally blocks.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using ApiObjects;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace CalneRel.Tests;

/// <summary>TicketBAI: Certificados/login, ValidarCertificado and TBAIFirmarXML, with certificates made here (a small CA and a leaf).</summary>
[Collection("Api")]
public class CertificadosTests
{
    private const string Politica = "https://www.batuz.eus/fitxategiak/batuz/ticketbai/sinadura_elektronikoaren_zehaztapenak_especificaciones_de_la_firma_electronica_v1_0.pdf";
    /// <summary>
    /// Built once, when the type is first used, so every leaf made by CrearCertificado in any test
    /// chains to the same issuer.
    /// </summary>
    private static readonly X509Certificate2 CA = CrearCA();
    /// <summary>
    /// Static because xUnit makes a new instance for each test: the ??= in the constructor builds
    /// the derived factory once, and later tests reuse it.
    /// </summary>
    private static WebApplicationFactory<Program>? confiable;
    private readonly ApiFixture fixture;

    public CertificadosTests(ApiFixture fixture)
    {
        this.fixture = fixture;
        // The chain trusts the test CA through the code's own setting TBAI:VerificationFlags (AllowUnknownCertificateAuthority)
        confiable ??= fixture.Factory.WithWebHostBuilder(b => b.ConfigureAppConfiguration((_, c) =>
            c.AddInMemoryCollection(new Dictionary<string, string?> { ["TBAI:VerificationFlags"] = ((int)X509VerificationFlags.AllowUnknownCertificateAuthority).ToString() })));
    }

    [Fact]
    public async Task Login_LaLicenciaTicketBaiRehusa()
    {
        // Sent without a bearer token; the check is only a 400 carrying the database licence
        // message.
        var r = await fixture.Factory.CreateClient().PostAsJsonAsync("api/Certificados/login",
            new { username = "admin", password = "admin", ApplicationId = "AhoraInicio", Equipo = "TBAI-LOGIN", IdDocSesion = 0 });
        Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        Assert.Contains("Base de datos no licenciada", await r.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ValidarCertificado_DelEquipo()
    {
        // Each Guardar replaces the equipo's row. The third argument is NumSerieEquipo, which must
        // equal the certificate's CN, so V3 is stored to mismatch.
        Guardar("TBAI-V1", CrearCertificado("B11111111"), "B11111111");
        Guardar("TBAI-V2", CrearCertificado("B22222222"), "B22222222");
        Guardar("TBAI-V3", CrearCertificado("B33333333"), "B99999999");
        // A PFX that also carries the CA, after the equipo's certificate
        Guardar("TBAI-V4", CrearCertificado("B44444441"), "B44444441", ca: X509CertificateLoader.LoadCertificate(CA.RawData));

        // Success is a JSON string that is empty, hence the quoted pair of quotes; the same action
        // answers both POST and PUT.
        Assert.Equal("\"\"", await Texto(await Cliente("TBAI-V1").PostAsJsonAsync("api/Certificados/ValidarCertificado", new { }), HttpStatusCode.OK));
        Assert.Equal("\"\"", await Texto(await Cliente("TBAI-V2").PutAsJsonAsync("api/Certificados/ValidarCertificado", new { }), HttpStatusCode.OK));
        Assert.Equal("\"\"", await Texto(await Cliente("TBAI-V4").PostAsJsonAsync("api/Certificados/ValidarCertificado", new { }), HttpStatusCode.OK));
        // The error names the equipo's serial first and the CN second, here B99999999 against
        // B33333333.
        Assert.Equal("\"ERROR, no se ha podido validar el certificado: El nº de serie del equipo (B99999999) no coincide con el del certificado (B33333333).\"",
            await Texto(await Cliente("TBAI-V3").PostAsJsonAsync("api/Certificados/ValidarCertificado", new { }), HttpStatusCode.BadRequest));
    }

    [Fact]
    public async Task ValidarCertificado_CadenaClaveYNumeroDeSerie()
    {
        // C1's serial OTRO never matches its CN, so C1 only passes while the serial check is off.
        Guardar("TBAI-C1", CrearCertificado("B44444444"), "OTRO");
        // The PFX is still exported with the usual password; only the stored, encrypted
        // ClaveCertificado differs, so the server cannot open it.
        Guardar("TBAI-C2", CrearCertificado("B55555555"), "B55555555", clave: "incorrecta");
        // A row with a serial but with no Certificado or ClaveCertificado set.
        fixture.Psql("INSERT INTO TBAI_Certificados (NombreEquipo, NumSerieEquipo) VALUES ('TBAI-C3', 'B66666666')");

        // Without the setting the test CA is unknown: the chain is refused
        var cliente = fixture.Factory.CreateClient();
        cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", fixture.Token("ana", "Ana.1234", "AhoraInicio", "TBAI-C1"));
        // The leaf's issuer is not a trusted root for this factory, and the chain status name
        // PartialChain appears in the 400 body.
        Assert.Contains("PartialChain", await Texto(await cliente.PostAsJsonAsync("api/Certificados/ValidarCertificado", new { }), HttpStatusCode.BadRequest));

        // The serial is only compared when funTblTBAI_NumSerieEquipo says it is required
        fixture.Psql("UPDATE Lornevan_Configuracion SET Valor = '0' WHERE Parametro = 'TBAI_NUMSERIEEQUIPO_OBLIGATORIO'");
        try
        {
            // Only the status is checked: a 200 shows that C1's mismatched serial is ignored while
            // the flag is 0.
            await Texto(await Cliente("TBAI-C1").PostAsJsonAsync("api/Certificados/ValidarCertificado", new { }), HttpStatusCode.OK);
        }
        finally
        {
            // Restored even if the call throws, because the configuration row is shared by every
            // test on the same database.
            fixture.Psql("UPDATE Lornevan_Configuracion SET Valor = '1' WHERE Parametro = 'TBAI_NUMSERIEEQUIPO_OBLIGATORIO'");
        }

        // Wrong password of the PFX, a row without certificate, an equipo without row
        Assert.Contains("password may be incorrect", await Texto(await Cliente("TBAI-C2").PostAsJsonAsync("api/Certificados/ValidarCertificado", new { }), HttpStatusCode.BadRequest));
        // TBAI-C3 has a row without a certificate; TBAI-C4 has no row at all and gets a different
        // message, which ends the JSON string.
        Assert.Contains("No se ha encontrado el certificado para el dispositivo.", await Texto(await Cliente("TBAI-C3").PostAsJsonAsync("api/Certificados/ValidarCertificado", new { }), HttpStatusCode.BadRequest));
        Assert.EndsWith("No se ha encontrado el certificado\"", await Texto(await Cliente("TBAI-C4").PostAsJsonAsync("api/Certificados/ValidarCertificado", new { }), HttpStatusCode.BadRequest));
    }

    [Fact]
    public async Task TBAIFirmarXML_FirmaIdentificativoYQR()
    {
        X509Certificate2 cert = CrearCertificado("B12345678");
        Guardar("TBAI-F1", cert, "B12345678");
        // Two invoices of series TF, numbers 1 and 2, then a cancellation of number 1, all pending
        // for the same equipo and NIF.
        Documento(7101, "TBAI-F1", Factura("B12345678", "TF", "1", "12.10"));
        Documento(7102, "TBAI-F1", Factura("B12345678", "TF", "2", "30.25"));
        Documento(7103, "TBAI-F1", Anulacion("B12345678", "TF", "1"), true);

        // One POST with an empty body signs every pending document of the token's equipo.
        Assert.Equal("\"\"", await Texto(await Cliente("TBAI-F1").PostAsJsonAsync("api/Certificados/TBAIFirmarXML", new { }), HttpStatusCode.OK));

        foreach (int idDoc in new[] { 7101, 7102, 7103 })
        {
            // Firmado also checks, for each stored XML, that the signature verifies, uses
            // RSA-SHA256 and names the policy.
            XmlDocument firmado = Firmado(idDoc, cert);
            string firma = firmado.GetElementsByTagName("ds:SignatureValue")[0]!.InnerText;
            // The identifier is TBAI-, the 9-character NIF, a dash, six digits from the expedition
            // date, a dash, the first 13 characters of SignatureValue and a dash: 5+9+1+6+1+13+1 =
            // 36 characters, followed by three digits for 39 in all.
            Assert.Equal($"TBAI-B12345678-101226-{firma[..13]}-", Campo(idDoc, "IdentificativoTBAI")[..36]);
            Assert.Matches("^TBAI-B12345678-101226-.{13}-[0-9]{3}$", Campo(idDoc, "IdentificativoTBAI"));
            // The whole SignatureValue must also appear in the Firmado column.
            Assert.Contains(firma, Campo(idDoc, "Firmado"));
        }
        string id = Campo(7102, "IdentificativoTBAI");
        // The QR URL carries invoice 2's identifier, series, number and total plus a three-digit
        // cr; Regex.Escape makes the identifier match literally.
        Assert.Matches($"^https://batuz.eus/QRTBAI/\\?id={System.Text.RegularExpressions.Regex.Escape(id)}&s=TF&nf=2&i=30.25&cr=[0-9]{{3}}$", Campo(7102, "urlQR"));
        // Only the first eight bytes of the stored QR are compared, as hex, against a fixed
        // header.
        Assert.Equal("89504e470d0a1a0a", Campo(7102, "encode(substring(QR from 1 for 8), 'hex')"));
        // Invoice 2 is chained to invoice 1 through its series, number, expedition date and the
        // first 100 characters of invoice 1's SignatureValue, joined with |. Invoice 1 must
        // therefore be signed before invoice 2 within the same call.
        Assert.Equal("TF|1|10-12-2026|" + Firmado(7101, cert).GetElementsByTagName("ds:SignatureValue")[0]!.InnerText[..100],
            Campo(7102, "SerieFacturaAnterior || '|' || NumFacturaAnterior || '|' || FechaExpedicionFacturaAnterior || '|' || SignatureValueFirmaFacturaAnterior"));
        // The cancellation goes its own path: signed and identified, without QR
        Assert.Equal("|", Campo(7103, "coalesce(urlQR, '') || '|' || coalesce(encode(QR, 'hex'), '')"));
    }

    [Fact]
    public async Task TBAIFirmarXML_PutConLasCredencialesTBAIYElEquipoDelCuerpo()
    {
        X509Certificate2 cert = CrearCertificado("B87654321");
        Guardar("TBAI-P1", cert, "B87654321");
        Documento(7201, "TBAI-P1", Factura("B87654321", "TP", "7", "5.00"));

        // The token names TBAI-OTRO, which has no row, while the PUT body carries TBAI credentials
        // and Equipo TBAI-P1; TBAI-P1's document ending up signed shows that the body's equipo is
        // used.
        var r = await Cliente("TBAI-OTRO").PutAsJsonAsync("api/Certificados/TBAIFirmarXML",
            new { username = "admin", password = "admin", ApplicationId = "AhoraInicio", Equipo = "TBAI-P1", IdDocSesion = 0 });
        await Texto(r, HttpStatusCode.OK);
        // Called only for its assertions: the stored XML must verify against cert.
        Firmado(7201, cert);
    }

    [Fact]
    public async Task TBAIFirmarXML_Errores()
    {
        // A NIF of the wrong length gives an identifier the code refuses: the document stays unsigned
        Guardar("TBAI-E1", CrearCertificado("B10000001"), "B10000001");
        // The invoice's NIF B1000001 has 8 characters, while the row and the certificate use the
        // 9-character B10000001.
        Documento(7301, "TBAI-E1", Factura("B1000001", "TE", "1", "1.00"));
        Assert.Contains("El identificativo TBAI calculado no es correcto.", await Texto(await Cliente("TBAI-E1").PostAsJsonAsync("api/Certificados/TBAIFirmarXML", new { }), HttpStatusCode.BadRequest));
        // An empty concatenation means that neither the identifier nor the signed XML was written.
        Assert.Equal("", Campo(7301, "coalesce(IdentificativoTBAI, '') || coalesce(XMLFirmado::text, '')"));

        // Without the policy of the Hacienda Foral nothing is stored, an invoice or a cancellation
        Guardar("TBAI-E2", CrearCertificado("B20000002"), "B20000002");
        Documento(7302, "TBAI-E2", Factura("B20000002", "TE", "2", "2.00"));
        Guardar("TBAI-E4", CrearCertificado("B40000004"), "B40000004");
        Documento(7304, "TBAI-E4", Anulacion("B40000004", "TE", "4"), true);
        // Prefixing the name with X hides the parameter from lookup and keeps its value; the
        // finally block strips the first character to restore it.
        fixture.Psql("UPDATE Lornevan_Configuracion SET Parametro = 'X' || Parametro WHERE Parametro = 'TBAI_URL_POLITICA_FIRMA_BIZKAIA_HASH'");
        try
        {
            // The invoice and the cancellation each report the same missing parameter.
            Assert.Contains("No se ha encontrado el valor del parámetro TBAI_URL_POLITICA_FIRMA_BIZKAIA_HASH", await Texto(await Cliente("TBAI-E2").PostAsJsonAsync("api/Certificados/TBAIFirmarXML", new { }), HttpStatusCode.BadRequest));
            Assert.Contains("No se ha encontrado el valor del parámetro TBAI_URL_POLITICA_FIRMA_BIZKAIA_HASH", await Texto(await Cliente("TBAI-E4").PostAsJsonAsync("api/Certificados/TBAIFirmarXML", new { }), HttpStatusCode.BadRequest));
        }
        finally
        {
            fixture.Psql("UPDATE Lornevan_Configuracion SET Parametro = substr(Parametro, 2) WHERE Parametro = 'XTBAI_URL_POLITICA_FIRMA_BIZKAIA_HASH'");
        }
        // Checked after the restore: nothing was stored for either document while the parameter
        // was missing.
        Assert.Equal("", Campo(7302, "coalesce(IdentificativoTBAI, '') || coalesce(XMLFirmado::text, '')"));
        Assert.Equal("", Campo(7304, "coalesce(IdentificativoTBAI, '') || coalesce(XMLFirmado::text, '')"));

        // A certificate that does not validate signs nothing
        Guardar("TBAI-E3", CrearCertificado("B30000003"), "OTRO");
        Documento(7303, "TBAI-E3", Factura("B30000003", "TE", "3", "3.00"));
        Assert.Contains("ERROR, no se ha podido validar el certificado: ", await Texto(await Cliente("TBAI-E3").PostAsJsonAsync("api/Certificados/TBAIFirmarXML", new { }), HttpStatusCode.BadRequest));
        Assert.Equal("", Campo(7303, "coalesce(IdentificativoTBAI, '')"));
    }

    // --- arrangement and checks ---

    private HttpClient Cliente(string equipo)
    {
        // Every client from this helper uses the factory that accepts the test CA, with a token
        // for a fixed user and application and the given equipo as device.
        var client = confiable!.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", fixture.Token("ana", "Ana.1234", "AhoraInicio", equipo));
        return client;
    }

    private static async Task<string> Texto(HttpResponseMessage r, HttpStatusCode esperado)
    {
        string texto = await r.Content.ReadAsStringAsync();
        // The body is read first, so a wrong status fails with both the status and the server's
        // text in the message.
        Assert.True(r.StatusCode == esperado, $"{r.StatusCode}: {texto}");
        return texto;
    }

    private void Guardar(string equipo, X509Certificate2 cert, string numSerie, string clave = "clave TBAI", X509Certificate2? ca = null)
    {
        // The PFX is always exported with the password 'clave TBAI', while clave is AES-encrypted
        // into ClaveCertificado, so a different clave leaves a PFX the server cannot open. With
        // ca, the leaf is exported first and the CA after it. The bytes travel as hex and
        // decode(..., 'hex') restores them; the DELETE makes each call replace any earlier row.
        string pfx = Convert.ToHexString(ca == null ? cert.Export(X509ContentType.Pfx, "clave TBAI") : new X509Certificate2Collection { cert, ca }.Export(X509ContentType.Pfx, "clave TBAI")!);
        fixture.Psql($"DELETE FROM TBAI_Certificados WHERE NombreEquipo = '{equipo}'; INSERT INTO TBAI_Certificados (NombreEquipo, Certificado, NumSerieEquipo, ClaveCertificado) " +
            $"VALUES ('{equipo}', decode('{pfx}', 'hex'), '{numSerie}', '{new ApiEncryption().AESEncrypt(clave, false)}')");
    }

    /// <summary>
    /// Queues a pending document with the same XML in XMLGenerado and Generado. The C# bool is
    /// written as True or False, which PostgreSQL reads as a boolean literal.
    /// </summary>
    private void Documento(int idDoc, string equipo, string xml, bool anulacion = false) =>
        fixture.Psql($"DELETE FROM vTBAI_Identificativo WHERE IdDoc = {idDoc}; INSERT INTO vTBAI_Identificativo (IdDoc, Equipo, Anulacion, XMLGenerado, Generado) VALUES ({idDoc}, '{equipo}', {anulacion}, '{xml}', '{xml}')");

    /// <summary>
    /// Returns the text of an SQL expression for one document; callers pass either a column name or
    /// a whole expression such as coalesce or a concatenation.
    /// </summary>
    private string Campo(int idDoc, string expresion) => fixture.Psql($"SELECT {expresion} FROM vTBAI_Identificativo WHERE IdDoc = {idDoc}");

    /// <summary>The stored signed XML, checked with SignedXml against the equipo's certificate and the policy.</summary>
    private XmlDocument Firmado(int idDoc, X509Certificate2 cert)
    {
        // Whitespace is kept so the stored text is canonicalized as it was signed; reformatting it
        // would change the digests and make CheckSignature fail.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(Campo(idDoc, "XMLFirmado"));
        var firma = new SignedXml(doc);
        firma.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]!);
        // With true, only the signature is checked against cert's public key; no chain to the test
        // CA is built here.
        Assert.True(firma.CheckSignature(cert, true), $"la firma de {idDoc} no verifica");
        Assert.Equal(SignedXml.XmlDsigRSASHA256Url, firma.SignatureMethod);
        Assert.Equal(Politica, doc.GetElementsByTagName("xades:Identifier")[0]!.InnerText);
        // The policy digest is a fixed value that the signer must write into the XAdES properties.
        Assert.Equal("Quzn98x3PMbSHwbUzaj5f5KOpiH0u8bvmwbbbNkO9Es=", doc.GetElementsByTagName("xades:SigPolicyHash")[0]!.LastChild!.InnerText);
        return doc;
    }

    private static string Factura(string nif, string serie, string numero, string importe) =>
        $"<T:TicketBai xmlns:T=\"urn:ticketbai:emision\"><Cabecera><IDVersionTBAI>1.2</IDVersionTBAI></Cabecera><Sujetos><Emisor><NIF>{nif}</NIF><ApellidosNombreRazonSocial>Pruebas SL</ApellidosNombreRazonSocial></Emisor></Sujetos>" +
        $"<Factura><CabeceraFactura><SerieFactura>{serie}</SerieFactura><NumFactura>{numero}</NumFactura><FechaExpedicionFactura>10-12-2026</FechaExpedicionFactura><HoraExpedicionFactura>12:00:00</HoraExpedicionFactura></CabeceraFactura>" +
        $"<DatosFactura><DescripcionFactura>Venta</DescripcionFactura><ImporteTotalFactura>{importe}</ImporteTotalFactura></DatosFactura></Factura></T:TicketBai>";

    private static string Anulacion(string nif, string serie, string numero) =>
        $"<T:AnulaTicketBai xmlns:T=\"urn:ticketbai:anulacion\"><Cabecera><IDVersionTBAI>1.2</IDVersionTBAI></Cabecera><IDFactura><Emisor><NIF>{nif}</NIF><ApellidosNombreRazonSocial>Pruebas SL</ApellidosNombreRazonSocial></Emisor>" +
        $"<CabeceraFactura><SerieFactura>{serie}</SerieFactura><NumFactura>{numero}</NumFactura><FechaExpedicionFactura>10-12-2026</FechaExpedicionFactura></CabeceraFactura></IDFactura></T:AnulaTicketBai>";

    private static X509Certificate2 CrearCA()
    {
        // Self-signed root: basic constraints mark it as a CA with no path-length limit, key usage
        // allows only certificate signing, and both extensions are critical.
        var req = new CertificateRequest("CN=CA de pruebas TicketBAI", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        // NotBefore is a day in the past so the certificate is already valid when the tests run.
        return req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    }

    private static X509Certificate2 CrearCertificado(string cn)
    {
        // The key is kept because Create returns the leaf without a private key;
        // CopyWithPrivateKey attaches it so the exported PFX can sign.
        RSA clave = RSA.Create(2048);
        // The CN is the value the server reports and compares as the certificate's serial number.
        var req = new CertificateRequest($"CN={cn}, O=Pruebas TicketBAI", clave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        // Valid for six months and signed by the shared CA, with a random 8-byte certificate
        // serial.
        return req.Create(CA, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddMonths(6), RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(clave);
    }
}
