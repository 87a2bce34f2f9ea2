// ABH Sign endpoints of the ABH web API stand-in (see Program.cs), written from CalneRel/ApiObjects/ABH.cs:
// documents sent for signature with their signer, their status and, once signed, the signed content and the evidence;
// the credits each sent document spends; and the signer's answer (sign or reject), which the real service takes by e-mail.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

static class SignApi
{
    const int CreditosIniciales = 100;

    class Documento
    {
        public string IdDocumento, NombreDocumento, TenantId, Empresa, Status = "ready";
        public byte[] Contenido;
        public JsonObject Firmante;
        public DateTime FechaEnvio, FechaFirma;
        public List<string> Evidencias = new();
    }

    static readonly ConcurrentDictionary<string, Documento> Documentos = new();
    static readonly ConcurrentDictionary<string, int> Creditos = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("{tenant}/api/v1/Sign/Documents", async (string tenant, HttpRequest request) =>
        {
            JsonObject body;
            try
            {
                body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())?.AsObject();
            }
            catch (Exception ex)
            {
                return Problema(400, "The request body is not valid JSON.", "body", ex.Message);
            }

            var errores = new Dictionary<string, string[]>();
            byte[] contenido = null;
            foreach (string campo in new[] { "nombreDocumento", "contenidoDocumento", "empresa" })
                if (string.IsNullOrWhiteSpace((string)body?[campo])) errores[campo] = new[] { $"The {campo} field is required." };
            try { if (!errores.ContainsKey("contenidoDocumento")) contenido = Convert.FromBase64String((string)body["contenidoDocumento"]); }
            catch (FormatException) { errores["contenidoDocumento"] = new[] { "The document content must be base64." }; }
            var firmante = (body?["firmantes"] as JsonArray)?.FirstOrDefault() as JsonObject;
            if (firmante == null || string.IsNullOrWhiteSpace((string)firmante["nombreFirmante"]) || string.IsNullOrWhiteSpace((string)firmante["email"]))
                errores["firmantes"] = new[] { "At least one signer with name and e-mail is required." };
            if (errores.Count > 0) return Results.Json(new { title = "One or more validation errors occurred.", status = 400, errors = errores }, statusCode: 400);

            int restantes = Creditos.AddOrUpdate(tenant, CreditosIniciales - 1, (_, c) => c > 0 ? c - 1 : -1);
            if (restantes < 0)
            {
                Creditos[tenant] = 0;
                return Problema(402, "Not enough credits to send the document.", "credits", "0 credits left.");
            }

            var documento = new Documento
            {
                IdDocumento = Guid.NewGuid().ToString(), NombreDocumento = (string)body["nombreDocumento"], TenantId = tenant,
                Empresa = (string)body["empresa"], Contenido = contenido, Firmante = firmante, FechaEnvio = DateTime.Now
            };
            documento.FechaFirma = documento.FechaEnvio;
            documento.Evidencias.Add($"{documento.FechaEnvio:o} Sent by {documento.Empresa} to {firmante["nombreFirmante"]} <{firmante["email"]}>, phone {firmante["numeroTelefono"]}, " +
                $"signature field on page {firmante["page"]} at ({firmante["posX"]},{firmante["posY"]}) size {firmante["sizeX"]}x{firmante["sizeY"]}; subject \"{body["emailAsunto"]}\".");
            Documentos[documento.IdDocumento] = documento;
            return Results.Json(Resultado(documento));
        });

        app.MapGet("{tenant}/api/v1/Sign/Documents/{id}", (string tenant, string id) =>
            Documentos.TryGetValue(id, out var documento) && documento.TenantId == tenant
                ? Results.Json(Resultado(documento))
                : Problema(404, "Document not found.", "id", $"No document {id}."));

        // The signer's answer, as the signer gives it from the e-mail: accion is Sign or Reject.
        app.MapPost("{tenant}/api/v1/Sign/Documents/{id}/{accion}", (string tenant, string id, string accion) =>
        {
            if (!Documentos.TryGetValue(id, out var documento) || documento.TenantId != tenant) return Problema(404, "Document not found.", "id", $"No document {id}.");
            if (accion != "Sign" && accion != "Reject") return Problema(404, "Unknown action.", "accion", "Sign or Reject.");
            lock (documento)
            {
                if (documento.Status != "ready") return Problema(409, $"The document is already {documento.Status}.", "status", documento.Status);
                documento.Status = accion == "Sign" ? "signed" : "rejected";
                documento.FechaFirma = DateTime.Now;
                documento.Evidencias.Add($"{documento.FechaFirma:o} {documento.Status} by {documento.Firmante["nombreFirmante"]} <{documento.Firmante["email"]}>.");
            }
            return Results.Json(Resultado(documento));
        });

        app.MapGet("{tenant}/api/v1/Credits/MyCredits", (string tenant) =>
            Results.Json(new { creditsNumber = Creditos.GetOrAdd(tenant, CreditosIniciales) }));
    }

    static object Resultado(Documento documento)
    {
        string content = null, evidenceContent = null;
        if (documento.Status == "signed")
        {
            string hash = Convert.ToHexString(SHA256.HashData(documento.Contenido));
            string firma = $"\n%ABHSign signed by {documento.Firmante["nombreFirmante"]} <{documento.Firmante["email"]}> at {documento.FechaFirma:o}, SHA-256 {hash}\n";
            content = Convert.ToBase64String(documento.Contenido.Concat(Encoding.UTF8.GetBytes(firma)).ToArray());
            evidenceContent = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                $"ABHSign evidence\nDocument {documento.IdDocumento} \"{documento.NombreDocumento}\", SHA-256 {hash}\n{string.Join("\n", documento.Evidencias)}\n"));
        }
        return new
        {
            idDocumento = documento.IdDocumento, nombreDocumento = documento.NombreDocumento, tenantId = documento.TenantId, fechaFirma = documento.FechaFirma,
            proveedorFirmaId = "ABHSign", status = documento.Status, content, evidenceContent
        };
    }

    static IResult Problema(int status, string title, string campo, string error) =>
        Results.Json(new { title, status, errors = new Dictionary<string, string[]> { [campo] = new[] { error } } }, statusCode: status);
}
