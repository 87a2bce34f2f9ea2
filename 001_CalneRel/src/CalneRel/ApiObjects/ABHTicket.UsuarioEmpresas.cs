/*
 * Two private methods of the partial ABHTicket class read data from the ABHTicket REST API: one
 * fetches a user by id, the other fetches the companies of a user. Each gets a token from
 * _abhService, checks it, and sends a bearer-authenticated GET over TLS 1.2 or 1.3, blocking until
 * the response arrives. A success response is deserialized into a result object. A failure status
 * becomes an exception whose message depends on the status code and body. Every exception is
 * logged with the method name and rethrown.
 */
using System;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiObjects
{
    public partial class ABHTicket
    {
        /// <summary>
        /// Requests {EndPointEntorno}/{TenantId}/api/v1/Ticket/GetUser/{id} and returns the user
        /// found in the "data" property of the response.
        /// </summary>
        private ABHTicketUsuarioResult GetUsuarioId(string id)
        {
            try
            {
                CalneRel.Services.ABHToken token = _abhService.GetToken(IdAplicacion: IdAplicacion);
                // A token with any error_description counts as failed even if it has an access
                // token, and all three checks run before any HTTP object is created.
                if (token.error_description != null)
                    throw new Exception(string.Format("Error obteniendo Token ABH:{0}", token.error_description));

                if (string.IsNullOrEmpty(token.EndPointEntorno))
                    throw new Exception("No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración.");
                if (string.IsNullOrEmpty(token.TenantId))
                    throw new Exception("No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP");

                using HttpClientHandler httpClientHandler = new();
                // With Manual, no client certificate is picked from the store automatically, and
                // none is added here.
                httpClientHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
                httpClientHandler.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;

                using HttpClient httpClient = new(httpClientHandler);
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.access_token);
                using var task = httpClient.GetAsync(string.Format("{0}/{1}/api/v1/Ticket/GetUser/{2}",
                    token.EndPointEntorno, token.TenantId, id));
                // Blocks the calling thread; if the request itself faults, for example from a
                // network error, WaitAll throws an AggregateException that only the outer catch
                // handles.
                Task.WaitAll(new[] { task });

                try
                {
                    // A non-2xx status throws HttpRequestException into the inner catch; parsing
                    // or deserialization errors are not HttpRequestException and go to the outer
                    // catch.
                    task.Result.EnsureSuccessStatusCode();
                    var resultString = task.Result.Content.ReadAsStringAsync().Result;
                    // If the body has no "data" property, resultParsed is null and ToString
                    // throws, which ends in the outer catch.
                    var resultParsed = JObject.Parse(resultString)["data"];
                    return JsonConvert.DeserializeObject<ABHTicketUsuarioResult>(resultParsed!.ToString())
                        ?? throw new Exception("No ha sido posible obtener el usuario.");
                }
                catch (HttpRequestException)
                {
                    // A 401 status is checked first; otherwise the body is searched
                    // case-insensitively for "credit", so a body such as "Insufficient Credits"
                    // selects the credits message.
                    if (task.Result.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        throw new Exception("Aplicación no autorizada para ejecutar este proceso.");
                    else if (task.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                        throw new Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");
                    else
                    {
                        string mensaje = task.Result.Content.ReadAsStringAsync().Result;
                        // For a JSON body, the "errors" element is only logged, while "title"
                        // becomes the exception message.
                        if (ApiUtilities.Util.IsJson(mensaje))
                        {
                            string errores = JsonConvert.DeserializeObject<dynamic>(mensaje)!["errors"]?.ToString();
                            _logger.LogError(errores);
                            throw new Exception(JsonConvert.DeserializeObject<dynamic>(mensaje)!["title"].ToString());
                        }
                        else
                        {
                            // For a non-JSON body, only the text before the first "<!DOCTYPE
                            // HTML>" is kept: "Bad gateway<!DOCTYPE html>..." gives "Bad gateway".
                            // Because the test is posicion > 0, a body that starts with the marker
                            // or does not contain it stays whole.
                            int posicion = mensaje.ToUpper().IndexOf("<!DOCTYPE HTML>");
                            if (posicion > 0)
                                mensaje = mensaje[..posicion];

                            _logger.LogError(mensaje);
                            throw new Exception(mensaje);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown in the inner catch also pass through here, so their messages
                // are logged again with this method's prefix before being rethrown.
                _logger.LogError("ABHTicket.GetUsuarioId:" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Follows the same token, request and error flow as GetUsuarioId, but calls
        /// GetUserCompanies/{userId}.
        /// </summary>
        private ABHTicketEmpresasResult GetEmpresasUsuario(string userId)
        {
            try
            {
                CalneRel.Services.ABHToken token = _abhService.GetToken(IdAplicacion: IdAplicacion);
                if (token.error_description != null)
                    throw new Exception(string.Format("Error obteniendo Token ABH:{0}", token.error_description));

                if (string.IsNullOrEmpty(token.EndPointEntorno))
                    throw new Exception("No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración.");
                if (string.IsNullOrEmpty(token.TenantId))
                    throw new Exception("No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP");

                using HttpClientHandler httpClientHandler = new();
                httpClientHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
                httpClientHandler.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;

                using HttpClient httpClient = new(httpClientHandler);
                httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.access_token);
                using var task = httpClient.GetAsync(string.Format("{0}/{1}/api/v1/Ticket/GetUserCompanies/{2}",
                    token.EndPointEntorno, token.TenantId, userId));
                Task.WaitAll(new[] { task });

                try
                {
                    task.Result.EnsureSuccessStatusCode();
                    var resultString = task.Result.Content.ReadAsStringAsync().Result;
                    // The whole body is deserialized here, not a "data" property. A null result,
                    // for example from a body of "null", raises the "empresas" exception.
                    return JsonConvert.DeserializeObject<ABHTicketEmpresasResult>(resultString)
                        ?? throw new Exception("No ha sido posible obtener las empresas.");
                }
                catch (HttpRequestException)
                {
                    // The error mapping matches GetUsuarioId: unauthorized first, then a "credit"
                    // match, then the JSON title or the text before the HTML.
                    if (task.Result.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        throw new Exception("Aplicación no autorizada para ejecutar este proceso.");
                    else if (task.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                        throw new Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");
                    else
                    {
                        string mensaje = task.Result.Content.ReadAsStringAsync().Result;
                        if (ApiUtilities.Util.IsJson(mensaje))
                        {
                            string errores = JsonConvert.DeserializeObject<dynamic>(mensaje)!["errors"]?.ToString();
                            _logger.LogError(errores);
                            throw new Exception(JsonConvert.DeserializeObject<dynamic>(mensaje)!["title"].ToString());
                        }
                        else
                        {
                            int posicion = mensaje.ToUpper().IndexOf("<!DOCTYPE HTML>");
                            if (posicion > 0)
                                mensaje = mensaje[..posicion];

                            _logger.LogError(mensaje);
                            throw new Exception(mensaje);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs with this method's name and rethrows, so callers see the same messages as
                // from GetUsuarioId.
                _logger.LogError("ABHTicket.GetEmpresasUsuario:" + ex.ToString());
                throw ex;
            }
        }
    }
}
