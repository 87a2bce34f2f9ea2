/*
 * Integration tests for the PDF conversion and article or family image endpoints, run in the
 * shared Api collection against the fixture's host and database. The constructor reads the image
 * folder from the PATHIMAGENES parameter and creates it, so Dibuja can write test pictures where
 * the API reads them. Pdf posts HTML to the conversion endpoint and returns the body as a Latin-1
 * string, so PDF operators and page text can be checked with plain string asserts. The image tests
 * seed rows through Psql, then compare what the API returns with the drawn sizes or the file
 * bytes.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalneRel.Tests;

/// <summary>Informes/convertirPDF, Articulo/Imagen (PNG data URI) and Articulo|TPV/Imagen/{Id} (the file).</summary>
[Collection("Api")]
public class InformesArticuloTests
{
    private readonly ApiFixture _fixture;
    private readonly string _pathImagenes;

    public InformesArticuloTests(ApiFixture fixture)
    {
        _fixture = fixture;
        // The folder comes from the database so the tests write where the API reads;
        // CreateDirectory does nothing if the folder already exists.
        _pathImagenes = fixture.Psql("SELECT Valor FROM funTblValorParametro('PATHIMAGENES')");
        Directory.CreateDirectory(_pathImagenes);
    }

    /// <summary>
    /// Draws a white picture with a filled ellipse and saves it under the image folder in the given
    /// format, overwriting any earlier file of that name; returns the full path so callers can
    /// compare bytes.
    /// </summary>
    private string Dibuja(string nombreFichero, int ancho, int alto, ImageFormat formato)
    {
        string path = Path.Combine(_pathImagenes, nombreFichero);
        using var bitmap = new Bitmap(ancho, alto);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            // Subtracting 4 keeps a 2-pixel margin on each side, e.g. 40x30 gives a 36x26 ellipse
            // at (2,2).
            g.FillEllipse(Brushes.SteelBlue, 2, 2, ancho - 4, alto - 4);
        }
        bitmap.Save(path, formato);
        return path;
    }

    private async Task<string> Pdf(string orientation, string html)
    {
        var response = await _fixture.Factory.CreateClient().PostAsJsonAsync("api/informes/convertirPDF",
            new { html, orientation, format = "A4", header = "<div>Empresa Demo S.L.</div>" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Json.NET turns the JSON body into a byte array (a base64 string decodes to bytes);
        // Latin-1 maps each byte to exactly one char, so binary PDF content survives and stays
        // searchable.
        return Encoding.Latin1.GetString(JToken.Parse(await response.Content.ReadAsStringAsync()).ToObject<byte[]>()!);
    }

    [Fact]
    public async Task ConvertirPdfDevuelveElPdf()
    {
        string pdf = await Pdf("Landscape", "<h1>Listado de art&iacute;culos</h1><table><tr><td>ART001</td><td>Tornillo</td></tr><tr><td>ART002</td><td>Tuerca</td></tr></table>");

        Assert.StartsWith("%PDF-", pdf);
        Assert.Contains("ART001  Tornillo", pdf);
        Assert.Contains("ART002  Tuerca", pdf);
        // 842 by 595 points is A4 turned sideways, so Landscape produced a wide page; "de 1)"
        // expects a page counter showing a single page.
        Assert.Contains("/MediaBox [0 0 842 595]", pdf);
        Assert.Contains("de 1)", pdf);
    }

    [Fact]
    public async Task ConvertirPdfSoloApaisadoConLandscapeYCabeceraDesdeLaSegundaPagina()
    {
        string filas = string.Concat(Enumerable.Range(1, 120).Select(i => $"<p>Linea {i}</p>"));
        // Only the exact value "Landscape" turns the page; lower-case, other values and empty all
        // keep A4 portrait at 595x842.
        foreach (var orientation in new[] { "Portrait", "landscape", "" })
        {
            string pdf = await Pdf(orientation, filas);
            Assert.Contains("/MediaBox [0 0 595 842]", pdf);
            Assert.DoesNotContain("/MediaBox [0 0 842 595]", pdf);
        }

        // Splitting on "/Type /Page " with its trailing space skips "/Type /Pages" and yields one
        // chunk per page object after the preamble; 120 paragraphs must overflow one page.
        string[] paginas = (await Pdf("Landscape", filas)).Split("/Type /Page ").Skip(1).ToArray();
        Assert.True(paginas.Length > 1);
        // Each page's first stream, up to its endstream, must lack the header on page one and
        // contain it on every later page, and the second page shows "2 de N)".
        Assert.DoesNotContain("Empresa Demo S.L.", paginas[0].Split("endstream")[0]);
        Assert.All(paginas.Skip(1), p => Assert.Contains("Empresa Demo S.L.", p.Split("endstream")[0]));
        Assert.Contains($"2 de {paginas.Length})", paginas[1]);
    }

    [Fact]
    public async Task ImagenDevuelveLaFotoRedibujadaEnPng()
    {
        Dibuja("art001.png", 40, 30, ImageFormat.Png);
        Dibuja("art002.jpg", 64, 48, ImageFormat.Jpeg);
        Dibuja("art-amp.png", 24, 16, ImageFormat.Png);
        // The id holds &, < and > to check the key survives URL escaping and the lookup; the
        // delete makes the insert repeatable across runs.
        _fixture.Psql("DELETE FROM Articulos_Imagenes WHERE IdArticulo = 'A&B<1>'; INSERT INTO Articulos_Imagenes (IdArticulo, NombreFichero, Principal) VALUES ('A&B<1>', 'art-amp.png', true)");
        var client = _fixture.Client("ana", "Ana.1234");

        // Each picture must come back as PNG with its original pixel size, including the JPEG one,
        // so the endpoint re-encodes instead of passing the file through.
        foreach (var (articulo, ancho, alto) in new[] { ("ART001", 40, 30), ("ART002", 64, 48), ("A&B<1>", 24, 16) })
        {
            string dataUri = await client.GetStringAsync($"api/Articulo/Imagen?articulo={Uri.EscapeDataString(articulo)}");
            Assert.StartsWith("data:image/png;base64,", dataUri);
            byte[] png = Convert.FromBase64String(dataUri.Substring("data:image/png;base64,".Length));
            using var imagen = Image.FromStream(new MemoryStream(png));
            Assert.Equal(ImageFormat.Png, imagen.RawFormat);
            Assert.Equal((ancho, alto), (imagen.Width, imagen.Height));
        }
    }

    [Fact]
    public async Task ImagenSinFotoFicheroInexistenteONoImagenResponde()
    {
        // Seeds one row whose file is not an image and one whose file is absent; ART003 is
        // expected to have no image row at all.
        File.WriteAllText(Path.Combine(_pathImagenes, "art-nota.txt"), "no es una imagen");
        _fixture.Psql("INSERT INTO Articulos_Imagenes (IdArticulo, NombreFichero, Principal) VALUES ('ART-TXT', 'art-nota.txt', true), ('ART-SINFICHERO', 'no-existe.png', true)");
        var client = _fixture.Client("ana", "Ana.1234");

        // Failures still arrive as a successful text body with a fixed prefix, since
        // GetStringAsync throws on an error status; the missing-file message ends with the full
        // path under the image folder.
        Assert.Equal("No ha sido posible obtener la imagen: El artículo no tiene imagen asociada.", await client.GetStringAsync("api/Articulo/Imagen?articulo=ART003"));
        Assert.Equal("No ha sido posible obtener la imagen: El fichero solicitado no es una imagen.", await client.GetStringAsync("api/Articulo/Imagen?articulo=ART-TXT"));
        Assert.Equal($"No ha sido posible obtener la imagen: No se puede acceder al fichero {Path.Combine(_pathImagenes, "no-existe.png")}", await client.GetStringAsync("api/Articulo/Imagen?articulo=ART-SINFICHERO"));
        // The fixture's plain client sends no credentials, so the data URI endpoint requires
        // login.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _fixture.Factory.CreateClient().GetAsync("api/Articulo/Imagen?articulo=ART001")).StatusCode);
    }

    [Fact]
    public async Task ImagenIdDevuelveElFicheroDelArticuloODeLaFamilia()
    {
        // Redraws art002.jpg so the byte comparison uses this run's file.
        string articulo = Dibuja("art002.jpg", 64, 48, ImageFormat.Jpeg);
        string familia = Dibuja("fam01.jpg", 20, 20, ImageFormat.Jpeg);
        var client = _fixture.Factory.CreateClient();

        // Both routes are called without credentials and must return the stored file byte for byte
        // as image/jpeg; the TPV route resolves a family id as well as article ids.
        foreach (var (url, fichero) in new[] { ("api/Articulo/Imagen/ART002", articulo), ("api/TPV/Imagen/FAM01", familia) })
        {
            var response = await client.GetAsync(url);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("image/jpeg", response.Content.Headers.ContentType!.MediaType);
            Assert.Equal(File.ReadAllBytes(fichero), await response.Content.ReadAsByteArrayAsync());
        }
    }

    [Fact]
    public async Task ImagenIdDesconocidoOSinFicheroRespondeNotFound()
    {
        // A family row pointing at a missing file gives the second message; the other ids have no
        // image row, and the quote in O'Brien is sent URL-escaped.
        _fixture.Psql("INSERT INTO Familias_Imagenes (IdFamilia, NombreFichero, Principal) VALUES ('FAM-SINFICHERO', 'no-existe.jpg', true)");
        var client = _fixture.Factory.CreateClient();

        foreach (var (id, mensaje) in new[]
        {
            ("NOEXISTE", "Artículo o familia inexistente o sin foto asociada"),
            ("ART003", "Artículo o familia inexistente o sin foto asociada"),
            ("O'Brien", "Artículo o familia inexistente o sin foto asociada"),
            ("FAM-SINFICHERO", "No se puede acceder al fichero de la foto o el fichero no existe"),
        })
        {
            var response = await client.GetAsync($"api/TPV/Imagen/{Uri.EscapeDataString(id)}");
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            // The message property is looked up case-insensitively, so Message or message in the
            // error JSON both pass.
            Assert.Equal(mensaje, JObject.Parse(await response.Content.ReadAsStringAsync()).GetValue("Message", StringComparison.OrdinalIgnoreCase)!.ToString());
        }
    }
}
