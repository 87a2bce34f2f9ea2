/*
 * Runs one remote updater operation over HTTP and blocks until the reply arrives, turning each
 * operation value into a POST against an endpoint under the given base URL. A bearer token is
 * fetched once from the token endpoint and kept in ApiToken, so later calls on the same service
 * instance reuse it without logging in again. Each operation posts the update id as its body,
 * except Update, which posts the supplied update parameters. A non-success reply is turned into an
 * Exception carrying the server's own message, and every failure propagates to the caller.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Security.Authentication;
using ApiObjects;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace CalneRel.Services
{
    public partial class ActualizadorService
    {
        /// <summary>
        /// Returns a result whose LastMessage holds the raw reply body, or, for UpdateStatus, the
        /// parsed progress fields; an operation value with no matching case sends no request and
        /// returns an empty result. apiUrl is concatenated directly with paths such as
        /// "api/Actualizador/RetryUpdate", so it has to end with a slash for the path to form
        /// correctly.
        /// </summary>
        private ActualizadorUpdateStatusResult APICall(string apiUrl, int idActualizacion, eOperacionesControlador Operacion, int idDocSesion, string idAplicacion, ActualizadorUpdateParams? dataUpdate = null)
        {
            // Only filled in on success; every failure path ends in a throw, so the caller never
            // sees this object after an error.
            ActualizadorUpdateStatusResult response = new();

            try
            {
                _logger.LogInformation($"ActualizadorService.APICall. Ejecutando operación {Operacion.ToString()} sobre API {apiUrl}, IdActualización {idActualizacion.ToString()}, IdDocSesion {idDocSesion.ToString()}");

                // A fresh handler and client are built for each call and disposed when the method
                // returns, so no connection state is shared between operations.
                using (var httpClientHandler = new HttpClientHandler())
                {
                    // Manual means no client certificate is picked automatically; only TLS 1.2 and
                    // 1.3 are allowed for the handshake.
                    httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                    httpClientHandler.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;

                    using (HttpClient client = new(httpClientHandler))
                    {
                        // The token is requested only while ApiToken is null; once set, it is sent
                        // unchanged on every following call, including from later operations.
                        if (ApiToken == null)
                        {
                            // Login body combines the database credentials from options with the
                            // application id and document session passed to this call.
                            var tokenERPObj = new
                            {
                                User = _dbOptions.Value.User,
                                Password = _dbOptions.Value.Password,
                                Application = idAplicacion,
                                DocSesion = idDocSesion,
                            };

                            // The async POST is started and then waited on synchronously, the same
                            // blocking pattern used by every request below.
                            using (Task<System.Net.Http.HttpResponseMessage> TaskPost = client.PostAsJsonAsync(apiUrl + "api/tokenerp", tokenERPObj))
                            {
                                // If the request itself fails (no connection, TLS error), WaitAll
                                // throws an AggregateException, which skips the inner catch and
                                // lands in the outer AggregateException handler.
                                Task.WaitAll(TaskPost);

                                try
                                {
                                    // EnsureSuccessStatusCode throws HttpRequestException for any
                                    // non-2xx status, sending control to the catch that reads the
                                    // error body.
                                    TaskPost.Result.EnsureSuccessStatusCode();
                                    var jsonString = TaskPost.Result.Content.ReadAsStringAsync().Result;
                                    // The token is the value of the top-level "response" property
                                    // of the JSON reply.
                                    ApiToken = JsonConvert.DeserializeObject<dynamic>(jsonString)["response"];
                                }
                                catch (HttpRequestException)
                                {
                                    var jsonString = TaskPost.Result.Content.ReadAsStringAsync().Result;
                                    _logger.LogInformation("ActualizadorService.tokenerp.HttpRequestException.jsonString " + jsonString);
                                    dynamic? apiResponse = JsonConvert.DeserializeObject<dynamic>(jsonString);
                                    // Token errors use a nested shape, API then API-Response then
                                    // Message, unlike the operation endpoints, which report errors
                                    // under "response".
                                    string sError = apiResponse["API"]["API-Response"]["Message"];
                                    throw new Exception(sError);
                                }
                            }
                        }

                        // Add the token
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ApiToken);

                        // Every case below repeats the same steps: post, wait, check status, then
                        // read the body or raise the server's error text.
                        switch (Operacion)
                        {
                            // CheckVersion has no body of its own and falls through, so it calls
                            // the BeginPrepare endpoint exactly as BeginPrepare does.
                            case eOperacionesControlador.CheckVersion:
                            case eOperacionesControlador.BeginPrepare:
                                // PostAsJsonAsync serialises the integer as a bare JSON number, so
                                // an id of 42 is sent as the body 42.
                                using (Task<System.Net.Http.HttpResponseMessage> TaskPost = client.PostAsJsonAsync(apiUrl + "api/Actualizador/BeginPrepare", idActualizacion))
                                {
                                    Task.WaitAll(TaskPost);

                                    try
                                    {
                                        TaskPost.Result.EnsureSuccessStatusCode();
                                        // The body is stored as raw text without JSON parsing.
                                        response.LastMessage = TaskPost.Result.Content.ReadAsStringAsync().Result;
                                    }
                                    catch (HttpRequestException)
                                    {
                                        var jsonString = TaskPost.Result.Content.ReadAsStringAsync().Result;
                                        _logger.LogInformation("ActualizadorService.BeginPrepare.HttpRequestException.jsonString " + jsonString);

                                        dynamic? apiResponse = JsonConvert.DeserializeObject<dynamic>(jsonString);
                                        // Operation errors report their text under the "response"
                                        // property of the error body, which becomes the message of
                                        // the thrown Exception.
                                        throw new Exception(apiResponse["response"].ToString());
                                    }
                                }
                                break;

                            // Posts the same id body as BeginPrepare, but to the RetryPrepare
                            // endpoint.
                            case eOperacionesControlador.RetryPrepare:

                                using (Task<System.Net.Http.HttpResponseMessage> TaskPost = client.PostAsJsonAsync(apiUrl + "api/Actualizador/RetryPrepare", idActualizacion))
                                {
                                    Task.WaitAll(TaskPost);

                                    try
                                    {
                                        TaskPost.Result.EnsureSuccessStatusCode();
                                        response.LastMessage = TaskPost.Result.Content.ReadAsStringAsync().Result;
                                    }
                                    catch (HttpRequestException)
                                    {
                                        var jsonString = TaskPost.Result.Content.ReadAsStringAsync().Result;
                                        _logger.LogInformation("ActualizadorService.RetryPrepare.HttpRequestException.jsonString " + jsonString);

                                        dynamic? apiResponse = JsonConvert.DeserializeObject<dynamic>(jsonString);
                                        throw new Exception(apiResponse["response"].ToString());
                                    }
                                }
                                break;

                            case eOperacionesControlador.Update:
                                // Only this case sends dataUpdate; it defaults to null, in which
                                // case the body is serialised as JSON null.
                                using (Task<System.Net.Http.HttpResponseMessage> TaskPost = client.PostAsJsonAsync(apiUrl + "api/Actualizador/UpdateV2", dataUpdate))
                                {
                                    Task.WaitAll(TaskPost);

                                    try
                                    {
                                        TaskPost.Result.EnsureSuccessStatusCode();
                                        response.LastMessage = TaskPost.Result.Content.ReadAsStringAsync().Result;
                                    }
                                    catch (HttpRequestException)
                                    {
                                        var jsonString = TaskPost.Result.Content.ReadAsStringAsync().Result;
                                        _logger.LogInformation("ActualizadorService.Update.HttpRequestException.jsonString " + jsonString);

                                        dynamic? apiResponse = JsonConvert.DeserializeObject<dynamic>(jsonString);
                                        throw new Exception(apiResponse["response"].ToString());
                                    }
                                }
                                break;

                            case eOperacionesControlador.RetryUpdate:
                                // Same request shape as RetryPrepare, aimed at the RetryUpdate
                                // endpoint.
                                using (Task<System.Net.Http.HttpResponseMessage> TaskPost = client.PostAsJsonAsync(apiUrl + "api/Actualizador/RetryUpdate", idActualizacion))
                                {
                                    Task.WaitAll(TaskPost);

                                    try
                                    {
                                        TaskPost.Result.EnsureSuccessStatusCode();
                                        response.LastMessage = TaskPost.Result.Content.ReadAsStringAsync().Result;
                                    }
                                    catch (HttpRequestException)
                                    {
                                        var jsonString = TaskPost.Result.Content.ReadAsStringAsync().Result;
                                        _logger.LogInformation("ActualizadorService.RetryUpdate.HttpRequestException.jsonString " + jsonString);

                                        dynamic? apiResponse = JsonConvert.DeserializeObject<dynamic>(jsonString);
                                        throw new Exception(apiResponse["response"].ToString());
                                    }
                                }
                                break;

                            case eOperacionesControlador.UpdateStatus:
                                // The only case whose successful reply is parsed as JSON instead
                                // of being kept as text.
                                using (Task<System.Net.Http.HttpResponseMessage> TaskPost = client.PostAsJsonAsync(apiUrl + "api/Actualizador/UpdateStatus", idActualizacion))
                                {
                                    Task.WaitAll(TaskPost);

                                    try
                                    {
                                        TaskPost.Result.EnsureSuccessStatusCode();
                                        var jsonString = TaskPost.Result.Content.ReadAsStringAsync().Result;
                                        dynamic? apiResponse = JsonConvert.DeserializeObject<dynamic>(jsonString);

                                        // Each field is read from a top-level property of the same
                                        // name in the status reply and converted to the matching
                                        // result property.
                                        response.Finished = apiResponse["Finished"];
                                        response.Porcentaje = apiResponse["Porcentaje"];
                                        response.LastMessage = apiResponse["LastMessage"];
                                        response.WarningMessage = apiResponse["WarningMessage"];
                                    }
                                    catch (HttpRequestException)
                                    {
                                        var jsonString = TaskPost.Result.Content.ReadAsStringAsync().Result;
                                        _logger.LogInformation("ActualizadorService.UpdateStatus.HttpRequestException.jsonString " + jsonString);

                                        dynamic? apiResponse = JsonConvert.DeserializeObject<dynamic>(jsonString);
                                        throw new Exception(apiResponse["response"].ToString());
                                    }
                                }
                                break;

                            case eOperacionesControlador.CancelTask:
                                // Posts the update id to the CancelTask endpoint and keeps the
                                // reply body as LastMessage.
                                using (Task<System.Net.Http.HttpResponseMessage> TaskPost = client.PostAsJsonAsync(apiUrl + "api/Actualizador/CancelTask", idActualizacion))
                                {
                                    Task.WaitAll(TaskPost);

                                    try
                                    {
                                        TaskPost.Result.EnsureSuccessStatusCode();
                                        response.LastMessage = TaskPost.Result.Content.ReadAsStringAsync().Result;
                                    }
                                    catch (HttpRequestException)
                                    {
                                        var jsonString = TaskPost.Result.Content.ReadAsStringAsync().Result;
                                        _logger.LogInformation("ActualizadorService.CancelTask.HttpRequestException.jsonString " + jsonString);

                                        dynamic? apiResponse = JsonConvert.DeserializeObject<dynamic>(jsonString);
                                        throw new Exception(apiResponse["response"].ToString());
                                    }
                                }
                                break;

                        }
                    }
                }

                // Reached only when the selected request succeeded or when no case matched the
                // operation.
                return response;
            }
            catch (AggregateException ex)
            {
                // AggregateException comes from WaitAll or .Result when the underlying task
                // faulted; Flatten merges nested aggregates so the log gets a single message,
                // written through UpdateLog against this update id.
                UpdateLog(string.Format("Error en llamada a la API {0}", ex.Flatten().Message), idActualizacion, null);
                response.LastMessage = ex.Flatten().Message;
                // Rethrows the first inner exception so callers see the real cause rather than the
                // task wrapper.
                throw ex.Flatten().InnerException;
            }
            catch (Exception ex)
            {
                // Errors raised above from server replies arrive here as plain Exceptions and are
                // passed on with their message.
                response.LastMessage = ex.Message;
                throw ex;
            }
        }
    }
}
