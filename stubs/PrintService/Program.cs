// Print service stand-in: a plain stand-in for the ERP's "Ahora Impresion" host program (Crystal Reports print manager
// and e-invoice service), which cannot run here. It does three things:
//  - serves the pipe "Ahora Servicio <DATABASE>" with the exchange Print.cs speaks through StreamString.cs: it sends
//    the pipe name, reads a JSONCrystalReport and answers "OK" or "ERROR" and a message; after "OK", Exportar (Accion 1)
//    gets a PDF with its 4-byte length and Informar (Accion 2) a JSONCrystalReportDocument; Imprimir (Accion 0) "prints"
//    into <folder>;
//  - works the ServicioEnvioImpresion queue that AhoraAPI_ImprimirDocumento fills: a PDF for each pending row in the
//    folder that Lornevan_Configuracion PATHFICHEROS names (made if missing), and the row marked done (IdEstado 2) with
//    that file's name;
//  - serves the e-invoice pipe "Ahora_Impresion", appending each instruction line it receives to <folder>/efactura.txt.
// Each PDF is a plain one-page PDF with a line of text saying what it was asked to print.
// Start: dotnet run --project stubs/PrintService -- <Database> "<PostgreSQL connection string>" <folder>
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Npgsql;

string database = args[0], pgConnection = args[1], folder = args[2];
string printPipe = "Ahora Servicio " + database.ToUpper();
const string EFacturaPipe = "Ahora_Impresion";
int printed = 0;
Directory.CreateDirectory(folder);

_ = Serve(printPipe, PrintRequest);
_ = Serve(EFacturaPipe, pipe => File.AppendAllText(Path.Combine(folder, "efactura.txt"), new StreamReader(pipe).ReadLine() + "\n"));
_ = WorkQueue();
Console.WriteLine($"listening on pipes '{printPipe}' and '{EFacturaPipe}'");
await Task.Delay(Timeout.Infinite);

// One client at a time, in the order they came; the next instance is open before the current one closes, so that the
// pipe keeps taking connections meanwhile.
async Task Serve(string name, Action<Stream> handle)
{
    var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
    while (true)
    {
        await pipe.WaitForConnectionAsync();
        var next = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
        try { handle(pipe); }
        catch (Exception e) { Console.Error.WriteLine($"{name}: {e.Message}"); }
        pipe.Dispose();
        pipe = next;
    }
}

void PrintRequest(Stream pipe)
{
    var strings = new StreamString(pipe);
    strings.WriteString(printPipe);
    var report = JsonNode.Parse(strings.ReadString())!;
    string fichero = (string)report["Fichero"];
    int accion = (int)report["Accion"];
    var document = report["ReportDocument"] as JsonObject ?? new JsonObject();
    string error = !File.Exists(fichero) ? $"No se encuentra el informe '{fichero}'."
        : accion is < 0 or > 2 ? $"Acción {accion} desconocida." : null;
    if (error != null)
    {
        strings.WriteString("ERROR");
        strings.WriteString(error);
        return;
    }
    byte[] pdf = Pdf($"{Path.GetFileName(fichero)} {document["RecordSelectionFormula"]}, {report["NumeroCopias"]} copias");
    if (accion == 0)
        File.WriteAllBytes(Path.Combine(folder, $"impreso_{++printed}.pdf"), pdf);
    strings.WriteString("OK");
    if (accion == 1)
        new StreamByteArray(pipe).WriteByteArray(pdf);
    else if (accion == 2)
    {
        document["PrinterName"] ??= "PDF";
        document["Parametros"] ??= new JsonArray();
        strings.WriteString(document.ToJsonString());
    }
}

async Task WorkQueue()
{
    while (true)
    {
        try
        {
            await using var db = new NpgsqlConnection(pgConnection);
            await db.OpenAsync();
            var path = (string)await new NpgsqlCommand("SELECT Valor FROM Lornevan_Configuracion WHERE Parametro = 'PATHFICHEROS' AND IdDelegacion = -1", db).ExecuteScalarAsync();
            var pending = new List<(int Id, string Text)>();
            await using (var rows = await new NpgsqlCommand("SELECT IdImpresion, Listado, Objeto, coalesce(Condicion, IdDocumento::text) FROM ServicioEnvioImpresion WHERE IdEstado = 0 ORDER BY IdImpresion", db).ExecuteReaderAsync())
                while (await rows.ReadAsync())
                    pending.Add((rows.GetInt32(0), $"{rows[1]}: {rows[2]} {rows[3]}"));
            foreach (var (id, text) in pending)
            {
                var done = new NpgsqlCommand("UPDATE ServicioEnvioImpresion SET IdEstado = 2, NombreFichero = @f WHERE IdImpresion = @id", db);
                try
                {
                    string file = Path.Combine(path, $"Impresion_{id}.pdf");
                    Directory.CreateDirectory(path);
                    File.WriteAllBytes(file, Pdf(text));
                    done.Parameters.AddWithValue("f", file);
                }
                catch (Exception e)
                {
                    done.CommandText = "UPDATE ServicioEnvioImpresion SET IdEstado = 4, TextoError = @f WHERE IdImpresion = @id";
                    done.Parameters.AddWithValue("f", e.Message);
                }
                done.Parameters.AddWithValue("id", id);
                await done.ExecuteNonQueryAsync();
            }
        }
        catch (Exception e) { Console.Error.WriteLine($"queue: {e.Message}"); }
        await Task.Delay(1000);
    }
}

// A one-page PDF showing one line of Helvetica text.
static byte[] Pdf(string text)
{
    string content = $"BT /F1 12 Tf 50 780 Td ({text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")}) Tj ET";
    string[] objects =
    [
        "<< /Type /Catalog /Pages 2 0 R >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
        "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
    ];
    var pdf = new StringBuilder("%PDF-1.4\n");
    var offsets = new List<int>();
    for (int i = 0; i < objects.Length; i++)
    {
        offsets.Add(pdf.Length);
        pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
    }
    int xref = pdf.Length;
    pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
    offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
    pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    return Encoding.Latin1.GetBytes(pdf.ToString());
}
