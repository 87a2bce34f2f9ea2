/*
 * Both methods fetch data from a remote ticket service over HTTPS. GetGastoId returns the "data"
 * object of an expense lookup as an ABHTicketGastoResult, and GetGastoImagen returns the raw body
 * of an image request for a remote URI. Each method gets a token from _abhService for IdAplicacion
 * and checks it, builds the URL from the token's EndPointEntorno and TenantId, then sends a bearer
 * GET and blocks until it completes. On a non-success status, both turn the response into an
 * exception with the same ordered checks, and each method logs every exception under its own name
 * and rethrows it.
 */
using CalneRel.Services;
using ApiUtilities;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Threading.Tasks;

namespace ApiObjects
{
    public partial class ABHTicket
    {
        /// <summary>
        /// The token checks run in a fixed order: error_description, then endpoint, then tenant.
        /// Any failure throws before an HTTP client is created.
        /// </summary>
        private ABHTicketGastoResult GetGastoId(string id)
        {
            try
            {
                ABHToken abhToken = _abhService.GetToken(IdAplicacion);

                // A non-null error_description counts as failure even if the token also carries an
                // access_token.
                if (abhToken.error_description != null)
                {
                    throw new Exception(string.Format("Error obteniendo Token ABH:{0}", abhToken.error_description));
                }

                if (string.IsNullOrEmpty(abhToken.EndPointEntorno))
                {
                    throw new Exception("No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración.");
                }
                if (string.IsNullOrEmpty(abhToken.TenantId))
                {
                    throw new Exception("No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP");
                }

                // The callback accepts the server certificate only when the platform's own
                // validation reported SslPolicyErrors.None. The handler and client are disposed
                // when the call ends, so connections are not reused between calls.
                using (HttpClientHandler httpClientHandler = new HttpClientHandler { ClientCertificateOptions = ClientCertificateOption.Manual, ServerCertificateCustomValidationCallback = ( (HttpRequestMessage httpRequestMessage, System.Security.Cryptography.X509Certificates.X509Certificate2 cert, System.Security.Cryptography.X509Certificates.X509Chain cetChain, System.Net.Security.SslPolicyErrors policyErrors ) =>     { return policyErrors == System.Net.Security.SslPolicyErrors.None; }),  SslProtocols=System.Security.Authentication.SslProtocols.Tls| System.Security.Authentication.SslProtocols.Tls11 |   System.Security.Authentication.SslProtocols.Tls12 })
                {
                    using (HttpClient httpClient = new HttpClient( httpClientHandler ))
                    {
                        httpClient.DefaultRequestHeaders.Authorization =
                       new AuthenticationHeaderValue("Bearer", abhToken.access_token);

                        // The id is inserted into the path without encoding, so a '/' in it
                        // changes the route. GetGastoImagen encodes its argument instead.
                        using (Task<HttpResponseMessage> response = httpClient.GetAsync(string.Format("{0}/{1}/api/v1/Ticket/GetExpense/{2}",abhToken.EndPointEntorno,abhToken.TenantId, id) ))
                        {
                            // This blocks the calling thread. If GetAsync itself faults, for
                            // example on a network error or timeout, WaitAll throws
                            // AggregateException, which skips the HttpRequestException handler and
                            // reaches the outer catch.
                            Task.WaitAll(new Task[] { response });
                            try {
                                // A non-2xx status throws HttpRequestException here, which sends
                                // control to the handler below, where the status and body are
                                // inspected.
                                response.Result.EnsureSuccessStatusCode();
                                var content = response.Result.Content.ReadAsStringAsync().Result;

                                // Only the "data" property of the JSON root is deserialized. If
                                // the result is null, the ?? turns it into an exception, so the
                                // method never returns null.
                                return JsonConvert.DeserializeObject<ABHTicketGastoResult>((JObject.Parse(content)["data"]).ToString()) ?? throw new Exception("No ha sido posible obtener el gasto.");
                            }
                            catch (HttpRequestException)
                            {
                                // A 401 is reported before anything else, whatever the body says.
                                if (response.Result.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    throw new Exception("Aplicación no autorizada para ejecutar este proceso.");
                                }
                                // The match is a case-insensitive substring test on the whole
                                // body. For example, an error text containing "Credit" or
                                // "creditLimit" anywhere maps to the no-credits message.
                                if (response.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                                {
                                    throw new Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");
                                }
                                string content = response.Result.Content.ReadAsStringAsync().Result;
                               
                                // For JSON error bodies, the "errors" value is logged and the
                                // "title" value becomes the exception message.
                                if (Util.IsJson(content))
                                {
                                    var errors = JsonConvert.DeserializeObject<dynamic>(content)["errors"];
                                    string strmsg = errors?.ToString();
                                    _logger.LogError(strmsg);
                                    throw new Exception(JsonConvert.DeserializeObject<dynamic>(content)["title"].ToString());
                                }
                                else
                                {
                                    // Only the text before an HTML doctype is kept. For example,
                                    // "Bad gateway<!DOCTYPE html>..." becomes "Bad gateway".
                                    // Because the test is index > 0, a body that starts with the
                                    // doctype (index 0) or lacks it (-1) is kept whole.
                                    int index = content.ToUpper().IndexOf("<!DOCTYPE HTML>");
                                    if (index > 0)
                                    {
                                        content = content.Substring(0, index);
                                    }
                                    _logger.LogError(content);
                                    throw new Exception(content);
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // This also catches the exceptions thrown above, so a JSON error is logged once as
                // "errors" and again here with the method prefix before it is rethrown.
                _logger.LogError("ABHTicket.GetGastoId:" + ex.ToString());
                throw ex;
            }
        }


        /// <summary>
        /// Token validation and client setup match GetGastoId. The body of a successful response is
        /// returned as text with no JSON parsing.
        /// </summary>
        private string  GetGastoImagen(string remoteUri)
        {
            try
            {
                ABHToken abhToken = _abhService.GetToken(IdAplicacion);

                if (abhToken.error_description != null)
                {
                    throw new Exception(string.Format("Error obteniendo Token ABH:{0}", abhToken.error_description));
                }

                if (string.IsNullOrEmpty(abhToken.EndPointEntorno))
                {
                    throw new Exception("No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración.");
                }
                if (string.IsNullOrEmpty(abhToken.TenantId))
                {
                    throw new Exception("No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP");
                }

                using (HttpClientHandler httpClientHandler = new HttpClientHandler { ClientCertificateOptions = ClientCertificateOption.Manual, ServerCertificateCustomValidationCallback = ((HttpRequestMessage httpRequestMessage, System.Security.Cryptography.X509Certificates.X509Certificate2 cert, System.Security.Cryptography.X509Certificates.X509Chain cetChain, System.Net.Security.SslPolicyErrors policyErrors) => { return policyErrors == System.Net.Security.SslPolicyErrors.None; }), SslProtocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12 })
                {
                    using (HttpClient httpClient = new HttpClient(httpClientHandler))
                    {
                        httpClient.DefaultRequestHeaders.Authorization =
                       new AuthenticationHeaderValue("Bearer", abhToken.access_token);

                        // UrlEncode turns the whole remoteUri, including its slashes, colons and
                        // query, into a single path segment after GetExpenseImage.
                        UriBuilder uriBuilder = new UriBuilder(string.Format("{0}/{1}/api/v1/Ticket/GetExpenseImage/{2}",abhToken.EndPointEntorno,abhToken.TenantId , WebUtility.UrlEncode(remoteUri)));
                        using (Task<HttpResponseMessage> response = httpClient.GetAsync(uriBuilder.ToString()))
                        {
                            Task.WaitAll(new Task[] { response });
                            try
                            {
                                response.Result.EnsureSuccessStatusCode();
                                // Any 2xx status returns the body as it stands, so an empty body
                                // yields an empty string.
                                return response.Result.Content.ReadAsStringAsync().Result;
                            }
                            catch (HttpRequestException)
                            {
                                if (response.Result.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    throw new Exception("Aplicación no autorizada para ejecutar este proceso.");
                                }
                                // The order of the checks matches GetGastoId: unauthorized first,
                                // then any body mentioning "credit", then JSON or plain-text
                                // handling.
                                if (response.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                                {
                                    throw new Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");
                                }
                                string content = response.Result.Content.ReadAsStringAsync().Result;

                                if (Util.IsJson(content))
                                {
                                    var errors = JsonConvert.DeserializeObject<dynamic>(content)["errors"];
                                    string strmsg = errors.ToString();
                                    _logger.LogError(strmsg);
                                    throw new Exception(JsonConvert.DeserializeObject<dynamic>(content)["title"].ToString());
                                }
                                else
                                {
                                    // As in GetGastoId, a body is cut only when the doctype
                                    // appears after at least one character.
                                    int index = content.ToUpper().IndexOf("<!DOCTYPE HTML>");
                                    if (index > 0)
                                    {
                                        content = content.Substring(0, index);
                                    }
                                    _logger.LogError(content);
                                    throw new Exception(content);
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // The method name prefix tells these log entries apart from GetGastoId's when both
                // fail for the same token problem.
                _logger.LogError("ABHTicket.GetGastoImagen:" + ex.ToString());
                throw ex;
            }
        }
    }
}
