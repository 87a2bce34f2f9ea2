/*
 * Fetches two reference lists from the ABHTicket web API, ticket categories and payment methods,
 * as private helpers of the ABHTicket partial class. Both methods take the same path: get a token
 * for IdAplicacion from _abhService, check that it has no error and carries an endpoint and a
 * tenant, send a blocking GET with bearer authentication to a URL scoped by tenant, and
 * deserialize the JSON body into the matching result type. Failed status codes become Spanish
 * exceptions for the user, with the raw error details written to _logger. Every failure is logged
 * again under the method name and rethrown.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using System.Linq;
using System.Net;
using Microsoft.Extensions.Logging;
using CalneRel.Services;
using ApiControllers;

namespace ApiObjects
{
    public partial class ABHTicket
    {
        /// <summary>
        /// Returns the category list, or throws. Each call requests a fresh token and builds its
        /// own handler and client, so nothing is shared between calls except _abhService and
        /// _logger.
        /// </summary>
        private ABHTicketCategoriasResult GetCategorias()
        {
            try
            {
                // The three checks run in order: a token error is reported before a missing
                // endpoint, and a missing endpoint before a missing tenant. Both endpoint and
                // tenant are needed to build the request URL below.
                ABHToken? token = _abhService.GetToken(IdAplicacion);
                if (token.error_description != null)
                {
                    throw new Exception(String.Format("Error obteniendo Token ABH:{0}", token.error_description));
                }
                if (string.IsNullOrEmpty(token.EndPointEntorno))
                {
                    throw new Exception("No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración.");
                }
                if (string.IsNullOrEmpty(token.TenantId))
                {
                    throw new Exception("No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP");
                }
                // The handler is disposed with the client when the using blocks end. Client
                // certificates are set to manual and none are added, so no client certificate is
                // offered.
                using (HttpClientHandler httpClientHandler = new HttpClientHandler())
                {
                    httpClientHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
                    // The server certificate is accepted only when validation reports no policy
                    // errors.
                    httpClientHandler.ServerCertificateCustomValidationCallback =
                    (httpRequestMessage, cert, cetChain, policyErrors) =>
                    {
                        return policyErrors == System.Net.Security.SslPolicyErrors.None;
                    };
                    httpClientHandler.SslProtocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12;
                    using (HttpClient httpClient = new HttpClient(httpClientHandler))
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.access_token);
                        // The URL is endpoint, then tenant, then the API path. With
                        // EndPointEntorno "E" and TenantId "T" the request goes to
                        // "E/T/api/v1/Ticket/GetCategories".
                        using (Task<HttpResponseMessage> httpResponseMessageTask = httpClient.GetAsync(String.Format("{0}/{1}/api/v1/Ticket/GetCategories", token.EndPointEntorno, token.TenantId)))
                        {
                            // Blocks the calling thread until the request finishes, so the later
                            // Result reads return at once.
                            Task.WaitAll(new Task[] { httpResponseMessageTask });
                            try
                            {
                                // A non-success status throws HttpRequestException, which the
                                // inner catch handles. Errors from deserialization or the null
                                // check below are not of that type, so they go straight to the
                                // outer catch.
                                httpResponseMessageTask.Result.EnsureSuccessStatusCode();
                                string responseBody = httpResponseMessageTask.Result.Content.ReadAsStringAsync().Result;
                                ABHTicketCategoriasResult result = JsonConvert.DeserializeObject<ABHTicketCategoriasResult>(responseBody);
                                // Deserialization can give null, for example when the body is the
                                // JSON literal null, so the caller never receives a null result.
                                if (result == null)
                                {
                                    throw new Exception("No ha sido posible obtener las categorías.");
                                }
                                else
                                {
                                    return result;
                                }
                            }
                            catch (HttpRequestException ex)
                            {
                                // Order matters: a 401 always gets the unauthorized message, even
                                // if its body mentions credits. Otherwise, any body that contains
                                // "credit" in any letter case, such as "No Credits left", gets the
                                // message about missing credits.
                                if (httpResponseMessageTask.Result.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                                {
                                    throw new Exception("Aplicación no autorizada para ejecutar este proceso.");
                                }
                                else if (httpResponseMessageTask.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                                {
                                    throw new Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");
                                }
                                else
                                {
                                    // The body is read again here because the earlier reads were
                                    // only used for the checks.
                                    string response = httpResponseMessageTask.Result.Content.ReadAsStringAsync().Result;
                                    string error;
                                    // For a JSON body the "errors" member is logged, if there is
                                    // one, and the "title" member becomes the exception message.
                                    // For example, {"title":"Bad request","errors":{...}} throws
                                    // "Bad request".
                                    if (ApiUtilities.Util.IsJson(response))
                                    {
                                        error = JsonConvert.DeserializeObject<dynamic>(response)["errors"]?.ToString();
                                        _logger.LogError(error);
                                        throw new Exception(JsonConvert.DeserializeObject<dynamic>(response)["title"].ToString());
                                    }
                                    else
                                    {
                                        // For a body that is not JSON, any HTML page that follows
                                        // the text is cut off, matching the DOCTYPE in any letter
                                        // case. "Gateway error<!DOCTYPE html>..." becomes "Gateway
                                        // error". A body that starts with the DOCTYPE (position 0)
                                        // is kept whole.
                                        int position = response.ToUpper().IndexOf("<!DOCTYPE HTML>");
                                        if (position > 0)
                                        {
                                            response = response.Substring(0, position);
                                        }
                                        _logger.LogError(response);
                                        throw new Exception(response);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches everything, including the exceptions thrown above, so errors from the
                // JSON and HTML branches are logged twice. The full exception text is logged with
                // the method name as a prefix.
                _logger.LogError("ABHTicket.GetCategorias:" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Returns the payment method list, or throws. It works like GetCategorias step by step,
        /// with only the path, the result type and the null message changed.
        /// </summary>
        private ABHTicketFormasPagoResult GetFormasPago()
        {
            try
            {
                // As in GetCategorias, the token error is checked before the endpoint and the
                // endpoint before the tenant. All three are needed before any request is sent.
                ABHToken? token = _abhService.GetToken(IdAplicacion);
                if (token.error_description != null)
                {
                    throw new Exception(String.Format("Error obteniendo Token ABH:{0}", token.error_description));
                }
                if (string.IsNullOrEmpty(token.EndPointEntorno))
                {
                    throw new Exception("No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración.");
                }
                if (string.IsNullOrEmpty(token.TenantId))
                {
                    throw new Exception("No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP");
                }
                using (HttpClientHandler httpClientHandler = new HttpClientHandler())
                {
                    httpClientHandler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
                    httpClientHandler.ServerCertificateCustomValidationCallback =
                    (httpRequestMessage, cert, cetChain, policyErrors) =>
                    {
                        return policyErrors == System.Net.Security.SslPolicyErrors.None;
                    };
                    httpClientHandler.SslProtocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12;
                    using (HttpClient httpClient = new HttpClient(httpClientHandler))
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.access_token);
                        // With EndPointEntorno "E" and TenantId "T" the request goes to
                        // "E/T/api/v1/Ticket/GetPaymentMethods".
                        using (Task<HttpResponseMessage> httpResponseMessageTask = httpClient.GetAsync(String.Format("{0}/{1}/api/v1/Ticket/GetPaymentMethods", token.EndPointEntorno, token.TenantId)))
                        {
                            // Blocks until the response arrives, so the later Result reads do not
                            // wait.
                            Task.WaitAll(new Task[] { httpResponseMessageTask });
                            try
                            {
                                httpResponseMessageTask.Result.EnsureSuccessStatusCode();
                                string responseBody = httpResponseMessageTask.Result.Content.ReadAsStringAsync().Result;
                                // A body that does not parse as ABHTicketFormasPagoResult throws
                                // here, and that exception skips the inner catch.
                                ABHTicketFormasPagoResult result = JsonConvert.DeserializeObject<ABHTicketFormasPagoResult>(responseBody);
                                if (result == null)
                                {
                                    throw new Exception("No ha sido posible obtener las formas de pago.");
                                }
                                else
                                {
                                    return result;

                                }
                            }
                            catch (HttpRequestException ex)
                            {
                                // Checked in the same order as for categories: 401 first, then a
                                // body mentioning "credit", then the detailed JSON or HTML
                                // handling.
                                if (httpResponseMessageTask.Result.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                                {
                                    throw new Exception("Aplicación no autorizada para ejecutar este proceso.");
                                }
                                else if (httpResponseMessageTask.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                                {
                                    throw new Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");
                                }
                                else
                                {
                                    string response = httpResponseMessageTask.Result.Content.ReadAsStringAsync().Result;
                                    string error;
                                    if (ApiUtilities.Util.IsJson(response))
                                    {
                                        error = JsonConvert.DeserializeObject<dynamic>(response)["errors"]?.ToString();
                                        _logger.LogError(error);
                                        throw new Exception(JsonConvert.DeserializeObject<dynamic>(response)["title"].ToString());
                                    }
                                    else
                                    {
                                        // Only text before an HTML document is kept. A match at
                                        // position 0 leaves the whole body as the message.
                                        int position = response.ToUpper().IndexOf("<!DOCTYPE HTML>");
                                        if (position > 0)
                                        {
                                            response = response.Substring(0, position);
                                        }
                                        _logger.LogError(response);
                                        throw new Exception(response);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The prefix names this method, so log entries show which of the two lookups
                // failed.
                _logger.LogError("ABHTicket.GetFormasPago:" + ex.ToString());
                throw ex;
            }
        }
    }
}
