/*
 * Fetches user data from a remote ticket service over HTTPS for the partial ABHTicket class.
 * GetUsuarios reads the full user list, and GetUsuarioActual reads the user tied to the current
 * token. Each method first asks _abhService for a token keyed by IdAplicacion and checks that the
 * token carries an endpoint and a tenant. It then sends a bearer-authenticated GET and blocks
 * until the response arrives. Successful bodies are deserialized with Newtonsoft.Json, and failed
 * responses become exceptions whose messages come from the status code or the body. Every failure
 * is logged through _logger with the method name and rethrown to the caller.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Compression;
using System.Net;
using Util = ApiUtilities.Util;
using System.Security.Authentication;
using System.Data.SqlTypes;
using CalneRel.Services;

using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace ApiObjects
{
    public partial class ABHTicket
    {
        /// <summary>
        /// Returns the user list deserialized from the root of the response, or throws on any
        /// token, transport, HTTP or empty-result failure.
        /// </summary>
        private ABHTicketUsuariosResult GetUsuarios()
        {
            try
            {
                // The token carries the credentials and also the routing data (EndPointEntorno,
                // TenantId) needed to build the request, so it must be fetched before anything
                // else.
                var token = _abhService.GetToken(IdAplicacion);
                // A non-null error_description means the token request failed and no usable
                // access_token exists. The checks that follow stop a URL from being built with an
                // empty base or tenant segment.
                if (token.error_description != null)
                {
                    throw new Exception(String.Format("Error obteniendo Token ABH:{0}", token.error_description));
                }
                if (String.IsNullOrEmpty(token.EndPointEntorno))
                {
                    throw new Exception("No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración.");
                }
                if (String.IsNullOrEmpty(token.TenantId))
                {
                    throw new Exception("No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP");
                }
                // The handler and client are created on each call and disposed by the using blocks
                // when the method returns or throws.
                using (HttpClientHandler httpClientHandler = new HttpClientHandler())
                {
                    httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                    // The callback accepts the server certificate only when no SSL policy errors
                    // were reported, so a certificate that fails chain or name validation aborts
                    // the request.
                    httpClientHandler.ServerCertificateCustomValidationCallback =
                            (httpRequestMessage, cert, cetChain, policyErrors) =>
                            {
                                return policyErrors == SslPolicyErrors.None;
                            };
                    httpClientHandler.SslProtocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12;

                    using (HttpClient httpClient = new HttpClient(httpClientHandler))
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.access_token);
                        // With endpoint E and tenant T, the request goes to
                        // E/T/api/v1/Ticket/GetUsers. A trailing slash on E would produce a double
                        // slash in the path.
                        using (var task = httpClient.GetAsync(String.Format("{0}/{1}/api/v1/Ticket/GetUsers", token.EndPointEntorno, token.TenantId)))
                        {
                            // Blocks the calling thread until the GET completes, so task.Result is
                            // available below without awaiting. A transport failure surfaces here
                            // as an AggregateException, which the outer catch handles.
                            Task.WaitAll(new Task[] { task });
                            try
                            {
                                // A non-success status throws HttpRequestException, which sends
                                // control to the inner catch where the response body is inspected.
                                // That catch handles only this exception type.
                                task.Result.EnsureSuccessStatusCode();
                                var json = task.Result.Content.ReadAsStringAsync().Result;
                                ABHTicketUsuariosResult result = JsonConvert.DeserializeObject<ABHTicketUsuariosResult>(json);
                                // JsonConvert returns null for a body of JSON null or empty text,
                                // and that case is reported as a failure instead of being
                                // returned.
                                if (result == null)
                                {
                                    throw new Exception("No ha sido posible obtener los usuarios.");
                                }
                                return result;
                            }
                            catch (HttpRequestException ex)
                            {
                                // The failure checks run in this order: a 401 status first, then
                                // any body that mentions "credit" in any casing, then a JSON error
                                // object, and finally raw text.
                                if (task.Result.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    throw new Exception("Aplicación no autorizada para ejecutar este proceso.");
                                }
                                if (task.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                                {
                                    throw new Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");
                                }
                                string err = task.Result.Content.ReadAsStringAsync().Result;
                                if (Util.IsJson(err))
                                {
                                    // For a JSON error body, the errors member (if present) goes
                                    // to the log, while the title member becomes the exception
                                    // message.
                                    string errores = JsonConvert.DeserializeObject<dynamic>(err)["errors"]?.ToString();
                                    _logger.LogError(errores);
                                    throw new Exception(JsonConvert.DeserializeObject<dynamic>(err)["title"].ToString());
                                }
                                else
                                {
                                    // For a non-JSON body, any HTML page after leading text is
                                    // dropped. With "Bad gateway<!DOCTYPE html>..." the position
                                    // is 11 and only "Bad gateway" is kept. A body that starts
                                    // with the doctype (position 0) or lacks it (-1) is kept
                                    // whole.
                                    int posicion = err.ToUpper().IndexOf("<!DOCTYPE HTML>");
                                    if (posicion > 0)
                                    {

                                        err = err.Substring(0, posicion);
                                    }
                                    _logger.LogError(err);
                                    throw new Exception(err);
                                }
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch also receives the exceptions thrown by the inner catch and by the
                // token checks. Each failure is therefore logged here with the method name and the
                // full exception text before being rethrown.
                _logger.LogError("ABHTicket.GetUsuarios:" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Uses the same token, TLS and error handling as GetUsuarios, but calls GetMyUser and
        /// returns a single user taken from the data property of the response.
        /// </summary>
        private ABHTicketUsuarioResult GetUsuarioActual()
        {
            try
            {
                var token = _abhService.GetToken(IdAplicacion);
                if (token.error_description != null)
                {
                    throw new Exception(String.Format("Error obteniendo Token ABH:{0}", token.error_description));
                }
                if (String.IsNullOrEmpty(token.EndPointEntorno))
                {
                    throw new Exception("No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración.");
                }
                if (String.IsNullOrEmpty(token.TenantId))
                {
                    throw new Exception("No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP");
                }
                using (HttpClientHandler httpClientHandler = new HttpClientHandler())
                {
                    httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                    httpClientHandler.ServerCertificateCustomValidationCallback =
                            (httpRequestMessage, cert, cetChain, policyErrors) =>
                            {
                                return policyErrors == SslPolicyErrors.None;
                            };
                    httpClientHandler.SslProtocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12;

                    using (HttpClient httpClient = new HttpClient(httpClientHandler))
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.access_token);
                        // With endpoint E and tenant T, the request goes to
                        // E/T/api/v1/Ticket/GetMyUser.
                        using (var task = httpClient.GetAsync(String.Format("{0}/{1}/api/v1/Ticket/GetMyUser", token.EndPointEntorno, token.TenantId)))
                        {
                            Task.WaitAll(new Task[] { task });
                            try
                            {
                                task.Result.EnsureSuccessStatusCode();
                                var json = task.Result.Content.ReadAsStringAsync().Result;
                                // The response wraps the user in a top-level data property, so the
                                // body is parsed as a JObject and only that property is
                                // deserialized into ABHTicketUsuarioResult.
                                JObject jsonUserActual = JObject.Parse(json);
                                ABHTicketUsuarioResult result = JsonConvert.DeserializeObject<ABHTicketUsuarioResult>(jsonUserActual["data"].ToString());
                                // A data value of JSON null deserializes to null and is reported
                                // as a failure.
                                if (result == null)
                                {
                                    throw new Exception("No ha sido posible obtener el usuario actual.");
                                }
                                return result;
                            }
                            catch (HttpRequestException ex)
                            {
                                // Failure mapping mirrors GetUsuarios: a 401 status, then a body
                                // containing "credit", then the JSON title, then raw text trimmed
                                // before an HTML page.
                                if (task.Result.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    throw new Exception("Aplicación no autorizada para ejecutar este proceso.");
                                }
                                if (task.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                                {
                                    throw new Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");
                                }
                                string err = task.Result.Content.ReadAsStringAsync().Result;
                                if (Util.IsJson(err))
                                {
                                    string errores = JsonConvert.DeserializeObject<dynamic>(err)["errors"]?.ToString();
                                    _logger.LogError(errores);
                                    throw new Exception(JsonConvert.DeserializeObject<dynamic>(err)["title"].ToString());
                                }
                                else
                                {
                                    int posicion = err.ToUpper().IndexOf("<!DOCTYPE HTML>");
                                    if (posicion > 0)
                                    {

                                        err = err.Substring(0, posicion);
                                    }
                                    _logger.LogError(err);
                                    throw new Exception(err);
                                }
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs every failure from this method, including those raised by the inner catch,
                // with the method name before rethrowing it to the caller.
                _logger.LogError("ABHTicket.GetUsuarioActual:" + ex.ToString());
                throw ex;
            }
        }
    }
}
