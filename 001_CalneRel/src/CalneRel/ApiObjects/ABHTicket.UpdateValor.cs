/*
 * Sends authenticated calls to a remote ticket service that change a field value: UpdateValor
 * replaces a value's label, value and company with a PUT, and ActiveValor activates a value with a
 * PATCH. Both follow the same path: get a token for IdAplicacion from _abhService, check that it
 * carries an endpoint and a tenant, build the URL from those plus the company, field and value
 * ids, send the request synchronously, and read the reply's "data" property into an
 * ABHTicketValorResult. Failed replies become exceptions with readable messages, which are logged
 * and rethrown to the caller.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using CalneRel.Services;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net;
using ApiUtilities;

namespace ApiObjects
{
    public partial class ABHTicket
    {
        /// <summary>
        /// Updates the value identified by abhTicketValoresParams (company, field, value id) with
        /// the content in abhTicketValorParams, and returns the value as the service reports it
        /// after the change.
        /// </summary>
        private ABHTicketValorResult UpdateValor(ABHTicketValoresParams abhTicketValoresParams, ABHTicketValorParams abhTicketValorParams)
        {
            try
            {
                // A token is fetched on every call. A non-null error_description, or a missing
                // endpoint or tenant, stops the call before any request is sent, because both the
                // endpoint and the tenant are part of the URL.
                ABHToken aBHToken = _abhService.GetToken(IdAplicacion);
                if (aBHToken.error_description != null) throw new Exception(String.Format("Error obteniendo Token ABH:{0}", aBHToken.error_description));
                if (String.IsNullOrEmpty(aBHToken.EndPointEntorno)) throw new Exception("No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración.");
                if (String.IsNullOrEmpty(aBHToken.TenantId)) throw new Exception("No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP");

                using (var clientHandler = new HttpClientHandler())
                {
                    clientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                    clientHandler.SslProtocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12;
                    using (var client = new HttpClient(clientHandler))
                    {
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", aBHToken.access_token);
                        // The body is built by hand. JsonConvert.ToString quotes and escapes each
                        // value, so a label of a"b is sent as "a\"b", and a null property becomes
                        // "" through the interpolation. All three fields are sent as JSON strings,
                        // numbers included.
                        String strBody= "{\"label\": "+ JsonConvert.ToString($"{abhTicketValorParams.label}")+ ",\"value\": " + JsonConvert.ToString($"{abhTicketValorParams.value}") + ",\"companyId\": " + JsonConvert.ToString($"{abhTicketValorParams.companyId}") + "}";
                            
                        StringContent stringContent = new StringContent(strBody, System.Text.Encoding.UTF8, "application/json");

                        // With companyId 5, fieldId 7 and id 9, the path is
                        // {EndPointEntorno}/{TenantId}/api/v1/Ticket/UpdateValue/5/7/9.
                        using (var result = client.PutAsync(string.Format("{0}/{1}/api/v1/Ticket/UpdateValue/{2}/{3}/{4}", aBHToken.EndPointEntorno,aBHToken.TenantId, abhTicketValoresParams.companyId, abhTicketValoresParams.fieldId,abhTicketValoresParams.id), stringContent))
                        {
                            // Waits for the response so that the method stays synchronous. Every
                            // read of result.Result below depends on the task having completed.
                            Task.WaitAll(new Task[] { result });
                            try
                            {
                                // A non-success status throws HttpRequestException, which the
                                // handler below turns into a message. Any other exception goes
                                // straight to the outer catch.
                                result.Result.EnsureSuccessStatusCode();

                                string resultContent = result.Result.Content.ReadAsStringAsync().Result;
                                // The reply is expected to wrap the value in a "data" property. If
                                // that property holds JSON null, deserialization gives null, and
                                // the method throws instead of returning null.
                                return JsonConvert.DeserializeObject<ABHTicketValorResult>(JObject.Parse(resultContent)["data"].ToString())?? throw new Exception("No ha sido posible obtener el valor actualizado.");
                            }
                            catch (HttpRequestException )
                            {
                                // The checks run in order: a 401 status first, then any body that
                                // contains "credit" in any letter case, then the general handling
                                // of the body.
                                if (result.Result.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    throw new Exception("Aplicación no autorizada para ejecutar este proceso.");
                                }
                                if (result.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                                {
                                    throw new Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");
                                }

                                string resultado = result.Result.Content.ReadAsStringAsync().Result;
                                string strMessage;
                                // For a body that Util.IsJson accepts, the "errors" value is
                                // logged, but the thrown message comes from the "title" value.
                                if (Util.IsJson(resultado))
                                    strMessage = JsonConvert.DeserializeObject<dynamic>(resultado)["errors"]?.ToString();
                                else
                                { 
                                    // A non-JSON body is cut where an HTML page begins, so only
                                    // the text before it is logged and thrown. If the marker is
                                    // missing or sits at position 0, the whole body is kept.
                                    int pos = resultado.ToUpper().IndexOf("<!DOCTYPE HTML>");
                                    if (pos > 0)
                                        resultado = resultado.Substring(0, pos);

                                    _logger.LogError(resultado);
                                    throw new Exception(resultado);
                                }

                                _logger.LogError(strMessage); 
                                throw new Exception(JsonConvert.DeserializeObject<dynamic>(resultado)["title"].ToString());
                               
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception from the steps above is logged here with the method name and
                // then rethrown. This includes messages that were already logged inside, so those
                // appear in the log twice.
                _logger.LogError("ABHTicket.UpdateValor:" + ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Activates the value identified by abhTicketValoresParams. The token checks, the error
        /// handling and the reading of the result match UpdateValor; only the HTTP verb, the path
        /// segment and the messages differ.
        /// </summary>
        private ABHTicketValorResult ActiveValor(ABHTicketValoresParams abhTicketValoresParams)
        {
            try
            {
                ABHToken aBHToken = _abhService.GetToken(IdAplicacion);
                if (aBHToken.error_description != null) throw new Exception(String.Format("Error obteniendo Token ABH:{0}", aBHToken.error_description));
                if (String.IsNullOrEmpty(aBHToken.EndPointEntorno)) throw new Exception("No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración.");
                if (String.IsNullOrEmpty(aBHToken.TenantId)) throw new Exception("No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP");

                using (var clientHandler = new HttpClientHandler())
                {
                    clientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                    clientHandler.SslProtocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12;
                    using (var client = new HttpClient(clientHandler))
                    {
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", aBHToken.access_token);
                        // The service receives an empty JSON object, because the URL path
                        // identifies the value to activate.
                        String strBody = "{}";

                        StringContent stringContent = new StringContent(strBody, System.Text.Encoding.UTF8, "application/json");

                        // With companyId 5, fieldId 7 and id 9, the path is
                        // {EndPointEntorno}/{TenantId}/api/v1/Ticket/ActiveValue/5/7/9.
                        using (var result = client.PatchAsync(string.Format("{0}/{1}/api/v1/Ticket/ActiveValue/{2}/{3}/{4}", aBHToken.EndPointEntorno, aBHToken.TenantId, abhTicketValoresParams.companyId, abhTicketValoresParams.fieldId, abhTicketValoresParams.id), stringContent))
                        {
                            Task.WaitAll(new Task[] { result });
                            try
                            {
                                result.Result.EnsureSuccessStatusCode();

                                string resultContent = result.Result.Content.ReadAsStringAsync().Result;
                                // As in UpdateValor, a JSON null in "data" leads to an exception
                                // rather than a null return.
                                return JsonConvert.DeserializeObject<ABHTicketValorResult>(JObject.Parse(resultContent)["data"].ToString()) ?? throw new Exception("No ha sido posible obtener el valor activado.");
                            }
                            catch (HttpRequestException )
                            {
                                // The order of checks matches UpdateValor: 401, then a body that
                                // mentions "credit", then the JSON or HTML handling.
                                if (result.Result.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    throw new Exception("Aplicación no autorizada para ejecutar este proceso.");
                                }
                                if (result.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                                {
                                    throw new Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");
                                }

                                string resultado = result.Result.Content.ReadAsStringAsync().Result;
                                string strMessage;
                                if (Util.IsJson(resultado))
                                    strMessage = JsonConvert.DeserializeObject<dynamic>(resultado)["errors"]?.ToString();
                                else
                                {
                                    int pos = resultado.ToUpper().IndexOf("<!DOCTYPE HTML>");
                                    if (pos > 0)
                                        resultado = resultado.Substring(0, pos);

                                    _logger.LogError(resultado);
                                    throw new Exception(resultado);
                                }

                                _logger.LogError(strMessage);
                                throw new Exception(JsonConvert.DeserializeObject<dynamic>(resultado)["title"].ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the failure with this method's name before it is rethrown.
                _logger.LogError("ABHTicket.ActiveValor:" + ex.ToString());
                throw ex;
            }
        }
    }
}
