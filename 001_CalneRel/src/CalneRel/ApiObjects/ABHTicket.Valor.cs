/*
 * Reads or creates one value on a remote ticket service over REST, as two private members of the
 * partial ABHTicket class. Both first get a token for IdAplicacion from _abhService and reject it
 * if it carries an error description, an empty EndPointEntorno or an empty TenantId. They then
 * build an HttpClient limited to TLS 1.2 or 1.3 and send a bearer-authenticated request whose URL
 * starts with that endpoint and tenant. The call is waited on synchronously, and the response's
 * "data" property is deserialized into ABHTicketValorResult. Non-success responses become
 * exceptions with user-facing Spanish messages, and every failure is logged with the method name
 * and rethrown.
 */
using ApiObjects;
using ApiUtilities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Net.Http.Headers;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CalneRel.Services;
using System.Security.Authentication;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using static System.Net.WebRequestMethods;
using Newtonsoft.Json.Linq;

namespace ApiObjects
{
    public partial class ABHTicket
    {
        /// <summary>
        /// Issues GET
        /// {EndPointEntorno}/{TenantId}/api/v1/Ticket/GetValue/{companyId}/{fieldId}/{id} and
        /// returns the deserialized data object; it never returns null, because a null
        /// deserialization result is turned into an exception.
        /// </summary>
        private ABHTicketValorResult GetValor(ABHTicketValoresParams abhTicketValoresParams)
        {
            try
            {
                // This method keeps no token between calls, so each GetValor asks _abhService for
                // a token before making the HTTP request.
                ABHToken abhToken = _abhService.GetToken(IdAplicacion);
                // The error description is checked before the URL parts, so a failed token lookup
                // reports the token error rather than a missing endpoint or tenant.
                if (abhToken.error_description != null)
                {
                    throw new System.Exception(string.Format("Error obteniendo Token ABH:{0}", abhToken.error_description));
                }
                else
                {
                    // Both URL parts must be present before any request is built; an empty
                    // TenantId would otherwise give a path like E//api/v1/... with the tenant
                    // segment missing.
                    if (string.IsNullOrEmpty(abhToken.EndPointEntorno))
                    {
                        throw new System.Exception("No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración.");
                    }
                    if (string.IsNullOrEmpty(abhToken.TenantId))
                    {
                        throw new System.Exception("No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP");
                    }
                    // In manual client-certificate mode no client certificate is chosen
                    // automatically. The callback accepts the server certificate only when the
                    // platform reports no SSL policy errors, so a chain or name mismatch aborts
                    // the request.
                    HttpClientHandler clientHandler = new()
                    {
                        ClientCertificateOptions = ClientCertificateOption.Manual,
                        ServerCertificateCustomValidationCallback =
                            (httpRequestMessage, cert, cetChain, policyErrors) =>
                            {
                                return policyErrors == SslPolicyErrors.None;
                            },
                        SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
                    };

                    // The handler is passed to the HttpClient, which disposes it together with the
                    // client when this using block ends.
                    using (var client = new HttpClient(clientHandler))
                    {
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", abhToken.access_token);
                        // Worked example: with EndPointEntorno "E", TenantId "T", companyId "C",
                        // fieldId "F" and id "I", the request goes to
                        // E/T/api/v1/Ticket/GetValue/C/F/I; the parts are inserted without
                        // escaping.
                        var result = client.GetAsync(string.Format("{0}/{1}/api/v1/Ticket/GetValue/{2}/{3}/{4}", abhToken.EndPointEntorno, abhToken.TenantId, abhTicketValoresParams.companyId, abhTicketValoresParams.fieldId, abhTicketValoresParams.id));
                        // This blocks the calling thread until the response arrives. A transport
                        // failure faults the task, and WaitAll then throws an AggregateException
                        // that skips the inner catch and reaches the outer handler.
                        Task.WaitAll(result);

                        try
                        {
                            // Any non-2xx status throws HttpRequestException, which the inner
                            // catch handles while the response object is still available for
                            // inspection.
                            _ = result.Result.EnsureSuccessStatusCode();

                            var content = result.Result.Content.ReadAsStringAsync().Result;

                            // The body must be a JSON object with a "data" property, whose text is
                            // deserialized again into ABHTicketValorResult. A body that is not a
                            // JSON object throws a JsonReaderException, which bypasses the inner
                            // catch and reaches the outer one. A null data value deserializes to
                            // null and triggers the ?? exception.
                            return JsonConvert.DeserializeObject<ABHTicketValorResult>(JObject.Parse(content)["data"].ToString()) ?? throw new System.Exception("No ha sido posible obtener el valor.");
                        }
                        catch (HttpRequestException)
                        {
                            // The checks run in order: 401 first, then any body containing
                            // "credit" in any casing, then generic body handling. A 401 whose body
                            // mentions credit still reports the authorization message.
                            if (result.Result.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                throw new System.Exception("Aplicación no autorizada para ejecutar este proceso.");
                            }
                            else if (result.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                            {
                                // The body was lowercased before the search, so "Credit", "CREDIT"
                                // or "insufficientCredits" all select this message.
                                throw new System.Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");
                            }
                            else
                            {
                                // The raw body is the source of the error message; it is read
                                // again here rather than reused from the credit check.
                                var error = result.Result.Content.ReadAsStringAsync().Result;
                                string errorResult;

                                // Util.IsJson chooses between the JSON error shape and plain text
                                // or HTML.
                                if (Util.IsJson(error))
                                {
                                    // Only the "errors" member is logged, and it is null if absent
                                    // because of ?.; the exception message comes from "title", so
                                    // the caller sees the short title while the detail stays in
                                    // the log.
                                    errorResult = JsonConvert.DeserializeObject<dynamic>(error)["errors"]?.ToString();
                                    _logger.LogError(errorResult);
                                    throw new Exception(JsonConvert.DeserializeObject<dynamic>(error)["title"].ToString());
                                }
                                else
                                {
                                    //Si no es un Json, vamos a quitar el código HTML para que lo que muestre le sirva al usuario      
                                    int index = error.ToUpper().IndexOf("<!DOCTYPE HTML>");
                                    // The cut applies only when the doctype appears after some
                                    // text. For "Bad gateway<!DOCTYPE html>..." the index is 11
                                    // and the message becomes "Bad gateway". A body that starts
                                    // with the doctype (index 0) or lacks it (-1) is kept whole.
                                    if (index > 0)
                                    {
                                        error = error.Substring(0, index);
                                    }
                                    _logger.LogError(error);
                                    throw new Exception(error);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception, including the friendly ones thrown above, is logged here with
                // the method prefix and full text, then rethrown to the caller.
                _logger.LogError("ABHTicket.GetValor:" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Issues POST {EndPointEntorno}/{TenantId}/api/v1/Ticket/CreateValue/{fieldId} with a JSON
        /// body of label, value and companyId, and returns the created value from the response's
        /// "data" property. Token checks, TLS setup and error mapping match GetValor.
        /// </summary>
        private ABHTicketValorResult CreateValor(string fieldId, ABHTicketValorParams abhTicketValorParams)
        {
            try
            {
                // The token is looked up and validated in the same order as GetValor: error
                // description, then endpoint, then tenant.
                ABHToken abhToken = _abhService.GetToken(IdAplicacion);
                if (abhToken.error_description != null)
                {
                    throw new System.Exception(string.Format("Error obteniendo Token ABH:{0}", abhToken.error_description));
                }
                else
                {
                    if (string.IsNullOrEmpty(abhToken.EndPointEntorno))
                    {
                        throw new System.Exception("No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración.");
                    }
                    if (string.IsNullOrEmpty(abhToken.TenantId))
                    {
                        throw new System.Exception("No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP");
                    }
                    HttpClientHandler clientHandler = new()
                    {
                        ClientCertificateOptions = ClientCertificateOption.Manual,
                        ServerCertificateCustomValidationCallback =
                            (httpRequestMessage, cert, cetChain, policyErrors) =>
                            {
                                return policyErrors == SslPolicyErrors.None;
                            },
                        SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
                    };

                    using (var client = new HttpClient(clientHandler))
                    {
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", abhToken.access_token);

                        // The body is built by hand. JsonConvert.ToString quotes and escapes each
                        // part, so all three are sent as JSON strings even when numeric, and a
                        // label of a"b becomes "a\"b". Interpolating through $"{...}" turns a null
                        // property into an empty string, so null fields are sent as "".
                        string json = "{\"label\": " + JsonConvert.ToString($"{abhTicketValorParams.label}") + ",\"value\": " + JsonConvert.ToString($"{abhTicketValorParams.value}") + ",\"companyId\": " + JsonConvert.ToString($"{abhTicketValorParams.companyId}") + "}";
                        // Sending with UTF-8 encoding adds a charset=utf-8 parameter to the
                        // application/json content type.
                        StringContent content = new(json, System.Text.Encoding.UTF8, "application/json");

                        // fieldId travels only in the URL, and companyId travels only in the body.
                        var result = client.PostAsync(string.Format("{0}/{1}/api/v1/Ticket/CreateValue/{2}", abhToken.EndPointEntorno, abhToken.TenantId, fieldId), content);

                        Task.WaitAll(result);

                        try
                        {
                            // Non-2xx responses move to the inner catch, which applies the same
                            // 401, "credit" and JSON-or-HTML mapping as GetValor.
                            _ = result.Result.EnsureSuccessStatusCode();

                            var resultContent = result.Result.Content.ReadAsStringAsync().Result;

                            // The "data" property is unwrapped as in GetValor, with its own
                            // message when the created value deserializes to null.
                            return JsonConvert.DeserializeObject<ABHTicketValorResult>(JObject.Parse(resultContent)["data"].ToString()) ?? throw new System.Exception("No ha sido posible obtener el valor creado.");
                        }
                        catch (HttpRequestException)
                        {
                            if (result.Result.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                throw new System.Exception("Aplicación no autorizada para ejecutar este proceso.");
                            }
                            else if (result.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                            {
                                throw new System.Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");
                            }
                            else
                            {
                                var error = result.Result.Content.ReadAsStringAsync().Result;
                                string errorResult;

                                // JSON error bodies give their "title" as the message and their
                                // "errors" only to the log.
                                if (Util.IsJson(error))
                                {
                                    errorResult = JsonConvert.DeserializeObject<dynamic>(error)["errors"]?.ToString();
                                    _logger.LogError(errorResult);
                                    throw new Exception(JsonConvert.DeserializeObject<dynamic>(error)["title"].ToString());
                                }
                                else
                                {
                                    //Si no es un Json, vamos a quitar el código HTML para que lo que muestre le sirva al usuario      
                                    int index = error.ToUpper().IndexOf("<!DOCTYPE HTML>");
                                    // The same trimming rule applies: text before a doctype found
                                    // after position 0 is kept and the HTML is dropped.
                                    if (index > 0)
                                    {
                                        error = error.Substring(0, index);
                                    }
                                    _logger.LogError(error);
                                    throw new Exception(error);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs with the CreateValor prefix and rethrows, so the caller still receives the
                // exception.
                _logger.LogError("ABHTicket.CreateValor:" + ex.ToString());
                throw ex;
            }
        }

    }
}
