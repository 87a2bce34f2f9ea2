/*
 * Sends documents to the ABHSign remote signing API, records each request in the database, and
 * later polls pending requests to store what came back. Firmar validates the parameters and the
 * PATHFICHEROS setting, posts a JSON signing request with a bearer token from ABHService, and then
 * writes the returned id and state through pABHSign_Crear. Consultar reads the pending rows and
 * fetches each remote state. A signed request has its signed document and evidence certificate
 * filed in document management, its state updated, and an optional follow-up procedure run.
 * Per-row failures mark that row Erroneo and are gathered into one exception. Creditos reports the
 * remaining credits, and progress text is appended to each row's Mensaje column by a retrying log
 * helper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using CalneRel;
using ApiUtilities;
using CalneRel.Services;
using Newtonsoft.Json;

namespace ApiObjects
{
    #region ABHSign
    /// <summary>
    /// Each public operation asks ABHService for a fresh token before every API call, and every
    /// database helper opens its own Connection from _dbOptions, so an instance keeps no state
    /// between calls beyond the injected services.
    /// </summary>
    public class ABHSign
    {

        private readonly IConfiguration _iconfiguration;
        private readonly IOptions<DatabaseOptions> _dbOptions;
        private readonly ILogger<ApiControllers.ABHSignController> _logger;
        /// <summary>
        /// Supplies the ABHToken that carries the access token, the environment endpoint and the
        /// tenant id used to build every request URL.
        /// </summary>
        private readonly ABHService _abhService;
        /// <summary>
        /// Key passed to GetToken so the service returns the token configured for this application.
        /// </summary>
        private readonly string IdAplicacion = "ABHSign";

        /// <summary>
        /// These values are cast to int and stored as IdSignEstado, so their order fixes the stored
        /// numbers: Preparado 0, Firmado 1, Rechazado 2, Erroneo 3. Reordering or inserting members
        /// changes the meaning of rows already in the database.
        /// </summary>
        public enum ABHSignEstados
        {
            Preparado,
            Firmado,
            Rechazado,
            Erroneo
        }

        public ABHSign(IConfiguration iconfiguration, IOptions<DatabaseOptions> dbOptions, ABHService abhService, ILogger<ApiControllers.ABHSignController> logger)
        {
            _iconfiguration = iconfiguration;
            _dbOptions = dbOptions;
            _abhService = abhService;
            _logger = logger;
        }

        /// <summary>
        /// The order matters. Validation runs first, so no remote request is created for bad input
        /// or a missing file path. The database row is written only after the API has returned an
        /// id. If ABHSignCrear then fails, the remote request already exists but has no local row.
        /// </summary>
        public void Firmar(ABHSignParams abhSignParams)
        {

            try
            {

                SignValidar(abhSignParams);

                ABHSignSignResult signResult = SignEnviar(abhSignParams);

                ABHSignCrear(abhSignParams, signResult);

            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Processes every row returned by pABHSign_Pendientes one at a time, so a failure on one
        /// request does not stop the others from being checked.
        /// </summary>
        public void Consultar()
        {

            try
            {

                DataSet RegistrosABHSign = ABHSignPendientes();

                // No pending rows is not an error: the method returns without touching the
                // database or the API.
                if (RegistrosABHSign == null || RegistrosABHSign.Tables.Count == 0 || RegistrosABHSign.Tables[0].Rows.Count == 0) return;

                // Collects the failures of individual rows so a single exception can report all of
                // them once the loop ends.
                string MensajeError = "";

                foreach (DataRow PendienteFirma in RegistrosABHSign.Tables[0].Rows)
                {
                    // These reads sit before the per-row try, so a value that cannot be converted
                    // here goes to the outer catch and ends the whole loop, instead of marking
                    // only this row Erroneo.
                    string IdSign = PendienteFirma["IdSign"].ToString();
                    string Procname = PendienteFirma["Procname"].ToString();
                    string Objeto = PendienteFirma["Objeto"].ToString();
                    int IdDocObjeto = Convert.ToInt32(PendienteFirma["IdDocObjeto"]);

                    try
                    {

                        ABHSignActualizarLog(IdSign, "Iniciando consulta de la firma.");

                        // Asks the API for the current state of this request; the result also
                        // carries the signed content and the evidence content once the document is
                        // signed.
                        var signResult = SignObtener(IdSign);

                        switch (signResult.IdSignEstado)
                        {

                            // A signed request produces two PDF files under the same object and
                            // classification. With NombreDocumento "Contrato", they are named
                            // "Firmado_Contrato" and "Certificado_Contrato". Only the IdGestDoc of
                            // the signed document is kept for the state update.
                            case ABHSignEstados.Firmado:
                                ABHSignActualizarLog(IdSign, "Firma aceptada.");
                                // Read only in this branch, because only signed requests create
                                // documents.
                                int IdClasificacion = Convert.ToInt32(PendienteFirma["IdClasificacion"]);
                                string Extension = "pdf";
                                string NombreDocumento = string.Format("Firmado_{0}", signResult.NombreDocumento);
                                signResult.IdGestDoc = ABHSignGenerarDocumento(IdSign, Objeto, IdDocObjeto, Extension, IdClasificacion, NombreDocumento, signResult.Content);

                                string NombreCertificado = string.Format("Certificado_{0}", signResult.NombreDocumento);
                                ABHSignGenerarDocumento(IdSign, Objeto, IdDocObjeto, Extension, IdClasificacion, NombreCertificado, signResult.EvidenceContent);

                                // The state is written only after both files were saved. If saving
                                // throws, the catch below marks the row Erroneo instead of
                                // Firmado. The update is keyed by the IdDocumento the API
                                // returned.
                                ABHSignActualizar(signResult.IdDocumento, (int)signResult.IdSignEstado, signResult.IdGestDoc);

                                // An empty Procname means the row has no follow-up step. When the
                                // follow-up fails, the catch overwrites the Firmado state just
                                // written with Erroneo.
                                if (!string.IsNullOrEmpty(Procname))
                                {
                                    ABHProcesoPost(Procname, Objeto, IdDocObjeto, IdSign);
                                }

                                break;

                            // A rejected request creates no files. The update passes whatever
                            // IdGestDoc the response carried, and when that is null the parameter
                            // is left out of the call.
                            case ABHSignEstados.Rechazado:
                                ABHSignActualizarLog(IdSign, "Firma rechazada.");
                                ABHSignActualizar(signResult.IdDocumento, (int)signResult.IdSignEstado, signResult.IdGestDoc);

                                if (!string.IsNullOrEmpty(Procname))
                                {
                                    ABHProcesoPost(Procname, Objeto, IdDocObjeto, IdSign);
                                }

                                break;

                            // Any other state only adds a log line; the stored state is left
                            // unchanged.
                            default:
                                ABHSignActualizarLog(IdSign, "Firma pendiente.");
                                break;
                        }

                        ABHSignActualizarLog(IdSign, "Consulta de firma finalizada con éxito.");


                    }
                    catch (Exception ex)
                    {
                        // Writes the error text to the row's own log and sets the row to Erroneo
                        // with no document id.
                        ABHSignActualizarLog(IdSign, ex.Message);
                        ABHSignActualizar(IdSign, (int)ABHSignEstados.Erroneo, null);
                        // Failures are joined with new lines. Two failing rows A and B give "Firma
                        // A: msg1", a line break, then "Firma B: msg2".
                        MensajeError += MensajeError == "" ? string.Format("Firma {0}: {1}", IdSign, ex.Message) : string.Format("{0}Firma {1}: {2}", Environment.NewLine, IdSign, ex.Message);
                    }

                }

                // Raised only after every row has been tried, so the caller still learns that some
                // rows failed.
                if (MensajeError != "") throw new Exception(MensajeError);

            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Every failure, including a missing token or configuration, comes back as "0", so a
        /// caller cannot tell zero credits from a failed query.
        /// </summary>
        public string Creditos()
        {

            try
            {

                return ABHCreditos();

            }
            catch (Exception)
            {
                return "0";
            }

        }

        #region Métodos auxiliares

        /// <summary>
        /// Checks run in a fixed order and only the first problem is reported. Only the first
        /// signer is checked because SignEnviar sends only Firmantes[0]. Positions may be zero, but
        /// sizes may not.
        /// </summary>
        private void SignValidar(ABHSignParams abhSignParams)
        {

            try
            {

                if (abhSignParams == null)
                {
                    throw new Exception("Parámetros no recibidos.");
                }
                else if (abhSignParams.IdSignObjetoDocumento == null)
                {
                    throw new Exception("El tipo de documento es necesario para la gestión documental.");
                }
                else if (abhSignParams.Objeto == null)
                {
                    throw new Exception("El nombre del objeto es obligatorio para la gestión documental.");
                }
                else if (abhSignParams.IdDocObjeto == 0)
                {
                    throw new Exception("El Identificador del objeto es obligatorio para la gestión documental.");
                }
                else if (abhSignParams.NombreDocumento == null)
                {
                    throw new Exception("El nombre del documento es obligatorio.");
                }
                else if (abhSignParams.ContenidoDocumento == null)
                {
                    throw new Exception("El contenido del documento es obligatorio.");
                }
                else if (abhSignParams.Empresa == null)
                {
                    throw new Exception("La empresa es obligatoria.");
                }
                else if (abhSignParams.EmailAsunto == null)
                {
                    throw new Exception("El asunto del email es obligatorio.");
                }
                else if (abhSignParams.EmailCuerpo == null)
                {
                    throw new Exception("El cuerpo del email es obligatorio.");
                }
                else if (abhSignParams.Firmantes.Count == 0)
                {
                    throw new Exception("El firmante es obligatorio.");
                }
                else if (abhSignParams.Firmantes[0].NombreFirmante == null)
                {
                    throw new Exception("El nombre del firmante es obligatorio.");
                }
                else if (abhSignParams.Firmantes[0].NumeroTelefono == null)
                {
                    throw new Exception("El número de teléfono del firmante es obligatorio.");
                }
                else if (abhSignParams.Firmantes[0].Email == null)
                {
                    throw new Exception("El E-Mail del firmante es obligatorio.");
                }
                else if (abhSignParams.Firmantes[0].Pagina == null)
                {
                    throw new Exception("La página donde incluir la firma es obligatorio.");
                }
                else if (abhSignParams.Firmantes[0].SizeX == 0 || abhSignParams.Firmantes[0].SizeY == 0)
                {
                    throw new Exception("El tamaño del campo de firma no es correcto.");
                }

                // The storage folder is checked before sending, so a request is not created when
                // its signed files could not be saved later. The setting is read from the row with
                // IdDelegacion -1.
                Connection cnn = new Connection(_dbOptions);
                string PathFicheros = cnn.GetValue("SELECT Valor FROM Lornevan_Configuracion WHERE Parametro='PATHFICHEROS' AND IdDelegacion=-1").ToString();

                if (string.IsNullOrEmpty(PathFicheros))
                {
                    throw new Exception("Parámetro PATHFICHEROS, necesario para guardar los documentos firmados, no está definido.");
                }
                else if (!Directory.Exists(PathFicheros))
                {
                    throw new Exception("La ruta establecida en PATHFICHEROS, necesaria para guardar los documentos firmados, no existe o no es accesible debido a permisos.");
                }

            }
            catch (Exception ex)
            {
                // Logs the full exception with the method name and rethrows it so Firmar aborts
                // before anything is sent.
                _logger.LogError("ABHSign.SignValidar:" + ex.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// Creates the signing request and returns the API's response, whose IdDocumento becomes
        /// the local IdSign.
        /// </summary>
        private ABHSignSignResult SignEnviar(ABHSignParams abhSignParams)
        {

            try
            {

                // The same three token checks appear in SignObtener and ABHCreditos. Any one of
                // them stops the call before a request is made.
                ABHToken abhToken = _abhService.GetToken(IdAplicacion);

                if (abhToken.error_description != null)
                {
                    throw new Exception(string.Format("Error obteniendo Token ABH:{0}", abhToken.error_description));
                }
                else if (string.IsNullOrEmpty(abhToken.EndPointEntorno))
                {
                    throw new Exception("No se ha podido recuperar la URL de acceso a ABHSign. Compruebe la configuración.");
                }
                else if (string.IsNullOrEmpty(abhToken.TenantId))
                {
                    throw new Exception("No se ha podido recuperar el identificador de empresa de ABHSign. Compruebe la configuración desde el ERP");
                }

                // A handler and a client are created and disposed for each request. Manual
                // certificate selection means no client certificate is picked automatically, and
                // none is added here.
                using (var httpClientHandler = new HttpClientHandler())
                {

                    httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                    httpClientHandler.SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;

                    using (var httpClient = new HttpClient(httpClientHandler))
                    {

                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", abhToken.access_token);

                        // The body is built by hand. JsonConvert.ToString quotes and escapes each
                        // string, so quotes or line breaks in names, subjects or bodies keep the
                        // JSON valid. The position and size values are inserted with ToString and
                        // are not quoted.
                        string strJson = "{\"nombreDocumento\": " + JsonConvert.ToString(abhSignParams.NombreDocumento) + "," +
                                            "\"contenidoDocumento\": " + JsonConvert.ToString(abhSignParams.ContenidoDocumento) + "," +
                                            "\"empresa\": " + JsonConvert.ToString(abhSignParams.Empresa) + "," +
                                            "\"emailAsunto\": " + JsonConvert.ToString(abhSignParams.EmailAsunto) + "," +
                                            "\"emailBody\": " + JsonConvert.ToString(abhSignParams.EmailCuerpo) + "," +
                                            "\"firmantes\": [{\"nombreFirmante\": " + JsonConvert.ToString(abhSignParams.Firmantes[0].NombreFirmante) + "," +
                                                            "\"numeroTelefono\": " + JsonConvert.ToString(abhSignParams.Firmantes[0].NumeroTelefono) + "," +
                                                            "\"email\": " + JsonConvert.ToString(abhSignParams.Firmantes[0].Email) + "," +
                                                            "\"page\": " + JsonConvert.ToString(abhSignParams.Firmantes[0].Pagina) + "," +
                                                            "\"posX\": " + abhSignParams.Firmantes[0].PosicionX.ToString() + "," +
                                                            "\"posY\": " + abhSignParams.Firmantes[0].PosicionY.ToString() + "," +
                                                            "\"sizeX\": " + abhSignParams.Firmantes[0].SizeX.ToString() + "," +
                                                            "\"sizeY\": " + abhSignParams.Firmantes[0].SizeY.ToString() + "}]}";

                        HttpContent strContent = new StringContent(strJson, System.Text.Encoding.UTF8, "application/json");

                        // The URL is the endpoint, then the tenant id, then api/v1/Sign/Documents.
                        // For an endpoint E and tenant T the request goes to
                        // E/T/api/v1/Sign/Documents.
                        var responseTask = httpClient.PostAsync(string.Format("{0}/{1}/api/v1/Sign/Documents", abhToken.EndPointEntorno, abhToken.TenantId), strContent);

                        // Blocks until the response arrives. A transport failure surfaces from
                        // WaitAll as an AggregateException, which skips the inner
                        // HttpRequestException handler and reaches the outer catch.
                        System.Threading.Tasks.Task.WaitAll(responseTask);

                        try
                        {

                            // Any non-2xx status throws HttpRequestException, which sends control
                            // to the status mapping below while the response is still available.
                            responseTask.Result.EnsureSuccessStatusCode();

                            // A body that deserializes to null, such as the literal null, is
                            // reported as missing signature data.
                            return JsonConvert.DeserializeObject<ABHSignSignResult>(responseTask.Result.Content.ReadAsStringAsync().Result) ??
                                throw new Exception("No ha sido posible obtener los datos de la firma.");

                        }
                        catch (HttpRequestException)
                        {
                            // Errors are mapped in order. A 401 status comes first. Next is any
                            // body containing "credit" in any letter case. Otherwise the error
                            // uses the JSON "title", with "errors" logged, or the raw body when it
                            // is not JSON.
                            if (responseTask.Result.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                throw new Exception("Aplicación no autorizada para ejecutar este proceso.");

                            }
                            else if (responseTask.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                            {
                                throw new Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");

                            }
                            else
                            {

                                string strResultContent = responseTask.Result.Content.ReadAsStringAsync().Result;

                                if (Util.IsJson(strResultContent))
                                {
                                    string ErrorInfo = JsonConvert.DeserializeObject<dynamic>(strResultContent)["errors"]?.ToString();
                                    _logger.LogError(ErrorInfo);
                                    throw new Exception(JsonConvert.DeserializeObject<dynamic>(strResultContent)["title"].ToString());
                                }
                                else
                                {
                                    _logger.LogError(strResultContent);
                                    throw new Exception(strResultContent);
                                }

                            }

                        }

                    }

                }

            }
            catch (Exception ex)
            {
                _logger.LogError("ABHSign.SignEnviar:" + ex.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// Fetches the state of one request with a GET to the Documents path followed by the
        /// request id; errors are handled in the same way as in SignEnviar.
        /// </summary>
        private ABHSignSignResult SignObtener(string IdSign)
        {

            try
            {

                ABHToken abhToken = _abhService.GetToken(IdAplicacion);

                if (abhToken.error_description != null)
                {
                    throw new Exception(string.Format("Error obteniendo Token ABH:{0}", abhToken.error_description));
                }
                else if (string.IsNullOrEmpty(abhToken.EndPointEntorno))
                {
                    throw new Exception("No se ha podido recuperar la URL de acceso a ABHSign. Compruebe la configuración.");
                }
                else if (string.IsNullOrEmpty(abhToken.TenantId))
                {
                    throw new Exception("No se ha podido recuperar el identificador de empresa de ABHSign. Compruebe la configuración desde el ERP");
                }
                                
                // Logged only after the token checks pass, so a configuration error shows up in
                // the exception but not as a "querying" line.
                ABHSignActualizarLog(IdSign, "Consultando estado de la firma en ABHSign.");

                using (var httpClientHandler = new HttpClientHandler())
                {

                    httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                    httpClientHandler.SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;

                    using (var httpClient = new HttpClient(httpClientHandler))
                    {

                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", abhToken.access_token);

                        var responseTask = httpClient.GetAsync(string.Format("{0}/{1}/api/v1/Sign/Documents/{2}", abhToken.EndPointEntorno, abhToken.TenantId, IdSign));

                        Task.WaitAll(responseTask);

                        try
                        {

                            responseTask.Result.EnsureSuccessStatusCode();

                            return JsonConvert.DeserializeObject<ABHSignSignResult>(responseTask.Result.Content.ReadAsStringAsync().Result) ??
                                throw new Exception("No ha sido posible obtener los datos de la firma.");

                        }
                        catch (HttpRequestException)
                        {
                            if (responseTask.Result.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                throw new Exception("Aplicación no autorizada para ejecutar este proceso.");
                            }
                            else if (responseTask.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                            {
                                throw new Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");
                            }
                            else
                            {

                                string strResultContent = responseTask.Result.Content.ReadAsStringAsync().Result;

                                if (Util.IsJson(strResultContent))
                                {
                                    string ErrorInfo = JsonConvert.DeserializeObject<dynamic>(strResultContent)["errors"]?.ToString();
                                    _logger.LogError(ErrorInfo);
                                    throw new Exception(JsonConvert.DeserializeObject<dynamic>(strResultContent)["title"].ToString());
                                }
                                else
                                {
                                    _logger.LogError(strResultContent);
                                    throw new Exception(strResultContent);
                                }

                            }

                        }

                    }

                }

            }
            catch (Exception ex)
            {
                _logger.LogError("ABHSign.SignObtener:" + ex.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// Returns the creditsNumber value from the credits endpoint. For a body of
        /// {"creditsNumber": 25}, Json.NET converts the number into the dictionary's string value
        /// and "25" is returned. A missing key throws, and Creditos turns that into "0".
        /// </summary>
        private string ABHCreditos()
        {

            try
            {

                ABHToken abhToken = _abhService.GetToken(IdAplicacion);

                if (abhToken.error_description != null)
                {
                    throw new Exception(string.Format("Error obteniendo Token ABH:{0}", abhToken.error_description));
                }
                else if (string.IsNullOrEmpty(abhToken.EndPointEntorno))
                {
                    throw new Exception("No se ha podido recuperar la URL de acceso a ABHSign. Compruebe la configuración.");
                }
                else if (string.IsNullOrEmpty(abhToken.TenantId))
                {
                    throw new Exception("No se ha podido recuperar el identificador de empresa de ABHSign. Compruebe la configuración desde el ERP");
                }

                using (var httpClientHandler = new HttpClientHandler())
                {

                    httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                    httpClientHandler.SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;

                    using (var httpClient = new HttpClient(httpClientHandler))
                    {

                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", abhToken.access_token);

                        var responseTask = httpClient.GetAsync(string.Format("{0}/{1}/api/v1/Credits/MyCredits", abhToken.EndPointEntorno, abhToken.TenantId));

                        Task.WaitAll(responseTask);

                        try
                        {

                            responseTask.Result.EnsureSuccessStatusCode();

                            Dictionary<string, string> jsonResult = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseTask.Result.Content.ReadAsStringAsync().Result) ??
                                throw new Exception("No ha sido posible obtener los créditos.");

                            return jsonResult["creditsNumber"].ToString();

                        }
                        catch (HttpRequestException)
                        {
                            // Here a 401 status or a credit-related body yields "0" instead of an
                            // error, because a missing or exhausted credit means no credits are
                            // available.
                            if (responseTask.Result.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                return "0";
                            }
                            else if (responseTask.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                            {
                                return "0";
                            }
                            else
                            {

                                // This body is parsed as JSON without an IsJson check. A non-JSON
                                // body raises a parse exception, which Creditos also reports as
                                // "0".
                                string strResultContent = responseTask.Result.Content.ReadAsStringAsync().Result;
                                string ErrorInfo = JsonConvert.DeserializeObject<dynamic>(strResultContent)["errors"]?.ToString();
                                _logger.LogError(ErrorInfo);
                                throw new Exception(JsonConvert.DeserializeObject<dynamic>(strResultContent)["title"].ToString());

                            }

                        }

                    }

                }

            }
            catch (Exception ex)
            {
                _logger.LogError("ABHSign.SignObtener:" + ex.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// Inserts the local record for a new request: the remote id, the initial state, the
        /// document type, the object, the object id and the date from the response. Zero affected
        /// rows or any captured server info message counts as failure, and the info message becomes
        /// the exception text.
        /// </summary>
        private void ABHSignCrear(ABHSignParams abhSignParams, ABHSignSignResult abhSignSendSignResult)
        {

            try
            {

                Connection cnn = new Connection(_dbOptions);

                // The remote id and the object name have embedded single quotes doubled. The state
                // and IdDocObjeto are numeric and go in unquoted.
                string sql = string.Format("EXEC pABHSign_Crear '{0}', '{1}', '{2}', '{3}', {4}, '{5}'", abhSignSendSignResult.IdDocumento?.Replace("'", "''"), (int)abhSignSendSignResult.IdSignEstado,
                    abhSignParams.IdSignObjetoDocumento, abhSignParams.Objeto?.Replace("'", "''"), abhSignParams.IdDocObjeto, abhSignSendSignResult.FechaFirma);
                int AffectedRows = cnn.ExecuteSql(sql);
                if (AffectedRows == 0 || !string.IsNullOrEmpty(cnn.sqlInfoMessage)) throw new Exception(string.IsNullOrEmpty(cnn.sqlInfoMessage) ? "Error ejecutando creación de la firma" : cnn.sqlInfoMessage);

            }
            catch (Exception ex)
            {
                _logger.LogError("ABHSign.ABHSignCrear:" + ex.ToString());
                throw ex;
            }

        }

        private void ABHSignActualizar(string IdSign, int IdSignEstado, int? IdGestDoc)
        {

            try
            {

                Connection cnn = new Connection(_dbOptions);

                string sql = "";

                if (IdGestDoc.HasValue)
                {
                    sql = string.Format("EXEC pABHSign_Actualizar @IdSign='{0}', @IdSignEstado={1}, @IdGestDoc='{2}'", IdSign?.Replace("'", "''"), IdSignEstado, IdGestDoc);
                }
                else
                {
                    sql = string.Format("EXEC pABHSign_Actualizar @IdSign='{0}', @IdSignEstado={1}", IdSign?.Replace("'", "''"), IdSignEstado);
                }

                int AffectedRows = cnn.ExecuteSql(sql);
                if (AffectedRows == 0 || !string.IsNullOrEmpty(cnn.sqlInfoMessage)) throw new Exception(string.IsNullOrEmpty(cnn.sqlInfoMessage) ? "Error ejecutando actualización de la firma" : cnn.sqlInfoMessage);

            }
            catch (Exception ex)
            {
                _logger.LogError("ABHSign.ABHSignActualizar:" + ex.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// Appends one line to the row's Mensaje. It makes up to 10 attempts with a 500 ms pause
        /// after each failure, so at most about 5 seconds are spent waiting. It never throws: after
        /// the last failed attempt it only writes to the logger, so logging problems never
        /// interrupt the signing flow.
        /// </summary>
        private void ABHSignActualizarLog(string IdSign, string Mensaje)
        {

            int i = 0;
            Exception ex = null;

            Connection cnn = new Connection(_dbOptions);

            while (i < 10)
            {
                try
                {

                    // Each entry is "[local time]:message" followed by CRLF. ISNULL in the update
                    // lets the first entry start from an empty Mensaje instead of producing NULL.
                    string MensajeLog = "[" + DateTime.Now.ToString() + "]:" + Mensaje + "\r\n";
                    // Doubles the embedded quotes and then wraps the text as a SQL string literal,
                    // so the update statement can use MensajeLog directly.
                    MensajeLog = "'" + MensajeLog.Replace("'", "''") + "'";

                    string sql = $"UPDATE ABHsign SET Mensaje = ISNULL(Mensaje,'') + {MensajeLog} WHERE IdSign = '{IdSign?.Replace("'", "''")}'";

                    // The affected row count is ignored, so an IdSign with no matching row returns
                    // without a retry or an error.
                    cnn.ExecuteSql(sql);

                    return;

                }
                catch (Exception e)
                {
                    ex = e;

                    i = i + 1;
                    System.Threading.Thread.Sleep(500);
                }
            }

            if (ex != null)
            {
                _logger.LogError("ABHSign.ABHSignActualizarLog:" + ex.ToString());
            }

        }

        /// <summary>
        /// Runs pABHSign_Pendientes with no parameters. Consultar expects its first table to
        /// provide IdSign, Procname, Objeto, IdDocObjeto and IdClasificacion.
        /// </summary>
        private DataSet ABHSignPendientes()
        {

            try
            {

                Connection cnn = new Connection(_dbOptions);

                DataSet datos = cnn.GetDataSet("pABHSign_Pendientes", CommandType.StoredProcedure, null, null, null);
                // Clearing the local reference has no effect on the returned DataSet, which stays
                // fully loaded.
                cnn = null;

                return datos;

            }
            catch (Exception ex)
            {
                _logger.LogError("ABHSign.ABHSignPendientes:" + ex.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// Registers a document through pABHSign_GenerarDocumento, which returns the target folder,
        /// the file name and the new IdGestDoc in its first row. The content is then written to
        /// that location and the id is returned. The registration happens before the file is
        /// written, so a failed write is raised after the row already exists.
        /// </summary>
        private int ABHSignGenerarDocumento(string IdSign, string Objeto, int? IdDocObjeto, string Extension, int? IdClasificacion, string NombreDocumento, string DocumentoB64)
        {

            string sql = "";
            DataSet datos = null;

            try
            {

                Connection cnn = new Connection(_dbOptions);

                ABHSignActualizarLog(IdSign, string.Format("Registrando gestión documental para {0}.", NombreDocumento));

                sql = string.Format("EXEC pABHSign_GenerarDocumento '{0}', '{1}', '{2}', {3}, '{4}'", Objeto?.Replace("'", "''"), IdDocObjeto, Extension?.Replace("'", "''"), IdClasificacion, NombreDocumento?.Replace("'", "''"));
                datos = cnn.GetDataSet(sql, CommandType.Text, null, null, null);

                // An empty result means the procedure did not create the record. The exception
                // uses the captured server message when there is one.
                if (datos == null || datos.Tables.Count == 0 || datos.Tables[0].Rows.Count == 0)
                {
                    throw new Exception(string.IsNullOrEmpty(cnn.sqlInfoMessage) ? "Error creando fichero en gestión documental" : cnn.sqlInfoMessage);
                }

                ABHSignActualizarLog(IdSign, string.Format("Creando fichero {0}", NombreDocumento));

                string PathFichero = datos.Tables[0].Rows[0]["PathFichero"].ToString();
                string NombreFichero = datos.Tables[0].Rows[0]["Documento"].ToString();

                // Passes the content string exactly as received from the API, together with the
                // folder and name chosen by the database.
                Util.SaveFile(DocumentoB64, PathFichero, NombreFichero);

                return Convert.ToInt32(datos.Tables[0].Rows[0]["IdGestDoc"]);

            }
            catch (Exception ex)
            {
                _logger.LogError("ABHSign.ABHSignGenerarDocumento:" + ex.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// Runs the follow-up procedure named in the pending row, passing the object, the object id
        /// and the request id. Zero affected rows or a server info message makes it fail, and
        /// Consultar then marks the row Erroneo.
        /// </summary>
        private void ABHProcesoPost(string Procname, string Objeto, int IdDocObjeto, string IdSign)
        {

            try
            {

                ABHSignActualizarLog(IdSign, string.Format("Ejecutando proceso posterior {0}.", Procname));

                Connection cnn = new Connection(_dbOptions);

                string sql = string.Format("EXEC {0} @Objeto='{1}', @IdDocObjeto={2}, @IdSign='{3}'", Procname, Objeto?.Replace("'", "''"), IdDocObjeto, IdSign?.Replace("'", "''"));
                int AffectedRows = cnn.ExecuteSql(sql);
                if (AffectedRows == 0 || !string.IsNullOrEmpty(cnn.sqlInfoMessage)) throw new Exception(string.IsNullOrEmpty(cnn.sqlInfoMessage) ? "Error ejecutando proceso post " : cnn.sqlInfoMessage);

            }
            catch (Exception ex)
            {
                _logger.LogError("ABHSign.ABHProcesoPost:" + ex.ToString());
                throw ex;
            }

        }


        #endregion

    }

    #endregion
}
