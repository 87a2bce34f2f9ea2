/*
 * Fetches cost centres and the values of a given field from the ABHTicket web API and returns them
 * as deserialised result objects. Both methods take the same path: they get a token for
 * IdAplicacion, check its error, endpoint and tenant, build an HTTP client limited to TLS 1.2/1.3
 * with a bearer header, block on a GET, and parse the JSON body. Non-success responses are turned
 * into exceptions with readable messages. Every exception is logged with the method name and then
 * rethrown to the caller.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Threading.Tasks;

namespace ApiObjects
{
    public partial class ABHTicket
    {
        /// <summary>
        /// Requests "{EndPointEntorno}/{TenantId}/api/v1/Ticket/GetCostCenters"; for example,
        /// endpoint "E" and tenant "T" give "E/T/api/v1/Ticket/GetCostCenters".
        /// </summary>
        private ABHTicketCentrosCosteResult GetCentrosCoste()
        {
            try
            {
                // Obtenemos el token de acceso
                CalneRel.Services.ABHToken abhToken = _abhService.GetToken(IdAplicacion);
                // A non-null error_description means the token request failed, so the endpoint and
                // tenant are not checked.
                if (abhToken.error_description != null) { throw new Exception(String.Format("Error obteniendo Token ABH:{0}", abhToken.error_description)); }

                if (String.IsNullOrEmpty(abhToken.EndPointEntorno)) { throw new Exception("No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración."); }
                if (String.IsNullOrEmpty(abhToken.TenantId)) { throw new Exception("No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP"); }

                using HttpClientHandler httpClientHandler = new HttpClientHandler();
                // With Manual, the handler does not pick a client certificate by itself;
                // SslProtocols allows only TLS 1.2 and TLS 1.3.
                httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                httpClientHandler.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;

                using HttpClient client = new HttpClient(httpClientHandler);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", abhToken.access_token);

                // Obtención los centros de coste.
                using Task<HttpResponseMessage> t = client.GetAsync(String.Format("{0}/{1}/api/v1/Ticket/GetCostCenters", abhToken.EndPointEntorno, abhToken.TenantId));
                // Blocks the calling thread until the GET finishes. A request that faults, such as
                // a network failure, raises an AggregateException here, which the outer catch
                // handles rather than the HttpRequestException handler below.
                Task.WaitAll(t);
                try
                {
                    // Any non-2xx status throws HttpRequestException, which sends control to the
                    // inner catch while t.Result still holds the response.
                    t.Result.EnsureSuccessStatusCode();
                    string resultado = t.Result.Content.ReadAsStringAsync().Result;
                    var response = JsonConvert.DeserializeObject<ApiObjects.ABHTicketCentrosCosteResult>(resultado);

                    // A body of JSON null deserialises to null, which is reported as a failure
                    // rather than returned.
                    if (response is null) { throw new Exception("No ha sido posible obtener los centros de coste."); }

                    return response;
                }
                catch (HttpRequestException)
                {
                    // Order matters: a 401 is reported as unauthorised even if its body mentions
                    // credits. Other statuses then have their body searched case-insensitively for
                    // "credit".
                    if (t.Result.StatusCode == HttpStatusCode.Unauthorized) { throw new Exception("Aplicación no autorizada para ejecutar este proceso."); }
                    if (t.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit")) { throw new Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema."); }

                    string result = t.Result.Content.ReadAsStringAsync().Result;
                    // A JSON error body has its "errors" member logged, and its "title" becomes
                    // the exception message.
                    if (ApiUtilities.Util.IsJson(result))
                    {
                        var errorResponse = JsonConvert.DeserializeObject<dynamic>(result);
                        string error = errorResponse["errors"]?.ToString();
                        _logger.LogError(error);
                        throw new Exception(errorResponse["title"].ToString());
                    }
                    else
                    {
                        // Puede devolver código HTML
                        int pos = result.ToUpper().IndexOf("<!DOCTYPE HTML>");
                        // For example, a body "Bad gateway<!DOCTYPE html>…" gives pos 11 and the
                        // message "Bad gateway". If the marker is missing (-1) or at position 0,
                        // the whole body is kept.
                        if (pos > 0) { result = result.Substring(0, pos); }
                        _logger.LogError(result);
                        throw new Exception(result);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches the exceptions thrown above too, so errors already logged at the JSON or
                // HTML branches are logged a second time, here with the method prefix.
                _logger.LogError("ABHTicket.GetCentrosCoste:" + ex.ToString());
                throw ex;
            }
        }


        /// <summary>
        /// Works like GetCentrosCoste, but fieldId is appended as the last path segment without
        /// encoding; fieldId "F" gives "E/T/api/v1/Ticket/GetValues/F".
        /// </summary>
        private ABHTicketValoresResult GetValores(string fieldId)
        {
            try
            {
                // Obtenemos el token de acceso
                CalneRel.Services.ABHToken abhToken = _abhService.GetToken(IdAplicacion);
                if (abhToken.error_description != null) { throw new Exception(String.Format("Error obteniendo Token ABH:{0}", abhToken.error_description)); }

                if (String.IsNullOrEmpty(abhToken.EndPointEntorno)) { throw new Exception("No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración."); }
                if (String.IsNullOrEmpty(abhToken.TenantId)) { throw new Exception("No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP"); }

                using HttpClientHandler httpClientHandler = new HttpClientHandler();
                httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                httpClientHandler.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;

                using HttpClient client = new HttpClient(httpClientHandler);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", abhToken.access_token);

                // Obtención de los valores.
                using Task<HttpResponseMessage> t = client.GetAsync(String.Format("{0}/{1}/api/v1/Ticket/GetValues/{2}", abhToken.EndPointEntorno, abhToken.TenantId, fieldId));
                // As in GetCentrosCoste, waiting here turns a faulted request into an
                // AggregateException for the outer catch.
                Task.WaitAll(t);
                try
                {
                    t.Result.EnsureSuccessStatusCode();
                    string resultado = t.Result.Content.ReadAsStringAsync().Result;
                    var response = JsonConvert.DeserializeObject<ApiObjects.ABHTicketValoresResult>(resultado);

                    // A null result from deserialisation becomes an exception, so callers never
                    // receive null.
                    if (response is null) { throw new Exception("No ha sido posible obtener los valores."); }

                    return response;
                }
                catch (HttpRequestException)
                {
                    if (t.Result.StatusCode == HttpStatusCode.Unauthorized) { throw new Exception("Aplicación no autorizada para ejecutar este proceso."); }
                    if (t.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit")) { throw new Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema."); }

                    string result = t.Result.Content.ReadAsStringAsync().Result;
                    if (ApiUtilities.Util.IsJson(result))
                    {
                        var errorResponse = JsonConvert.DeserializeObject<dynamic>(result);
                        string error = errorResponse["errors"]?.ToString();
                        _logger.LogError(error);
                        throw new Exception(errorResponse["title"].ToString());
                    }
                    else
                    {
                        // Puede devolver código HTML
                        int pos = result.ToUpper().IndexOf("<!DOCTYPE HTML>");
                        if (pos > 0) { result = result.Substring(0, pos); }
                        _logger.LogError(result);
                        throw new Exception(result);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception text with the method name, then rethrows so the caller
                // still sees the failure.
                _logger.LogError("ABHTicket.GetValores:" + ex.ToString());
                throw ex;
            }
        }
    }
}
