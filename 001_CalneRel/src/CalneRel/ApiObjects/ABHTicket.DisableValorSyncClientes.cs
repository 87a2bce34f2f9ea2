/*
 * Keeps ABHTicket values for a field in step with local client data over the ABHTicket REST API.
 * DisableValor and DeleteValor share one flow: fetch a token for IdAplicacion from _abhService and
 * check it, send a bearer-authenticated request whose path carries every identifier, block until
 * it completes, and turn a non-success response into an exception. SyncClientes walks each
 * company, reads its pending client changes from ABHTicketClientesSync, and sends every row to the
 * remote operation that matches its Operacion code. It records each row's outcome locally,
 * including the error text when the call failed. Per-row remote failures do not stop the run; a
 * single summary exception is thrown once every company has been processed.
 */
using System;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ApiControllers;
using ApiObjects;
using CalneRel.Services;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ApiUtilities;
using Microsoft.Data.SqlClient;

namespace ApiObjects
{
    /// <summary>
    /// Gestión consultas ABHTicket
    /// </summary>
    public partial class ABHTicket
    {
        /// <summary>
        /// Desactivar un valor para un atributo determinado
        /// </summary>
        /// <returns></returns>
        private ABHTicketValorResult DisableValor(ABHTicketValoresParams abhTicketValoresParams)
        {
            try
            {
                // A token is fetched on every call. The three checks after it run before any HTTP
                // traffic, so a token error, a missing endpoint or a missing tenant ends in an
                // exception that the outer catch logs.
                ABHToken abhToken = _abhService.GetToken(IdAplicacion);
                if (abhToken.error_description != null)
                    throw new Exception(string.Format("Error obteniendo Token ABH:{0}", abhToken.error_description));
                if (string.IsNullOrEmpty(abhToken.EndPointEntorno))
                    throw new Exception("No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración.");
                if (string.IsNullOrEmpty(abhToken.TenantId))
                    throw new Exception("No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP");
                // The handler and client are disposed when the method returns. Manual certificate
                // mode means no client certificate is attached unless one is added here, and
                // SslProtocols limits negotiation to the listed versions.
                using var handler = new HttpClientHandler();
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                handler.SslProtocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12;
                using (var httpClient = new HttpClient(handler))
                {
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", abhToken.access_token);

                    // The array order matches the placeholders {0} to {4}. With endpoint E, tenant
                    // T, company C, field F and id I, the request goes to
                    // E/T/api/v1/Ticket/DisableValue/C/F/I.
                    string[] vector = { abhToken.EndPointEntorno, abhToken.TenantId, abhTicketValoresParams.companyId, abhTicketValoresParams.fieldId, abhTicketValoresParams.id, };
                    // The PATCH carries an empty JSON object because every identifier travels in
                    // the URL path.
                    string emptyJsonContent = "{}";
                    var httpContent = new StringContent(emptyJsonContent, Encoding.UTF8, "application/json");
                    
                    using (Task<HttpResponseMessage> result = httpClient.PatchAsync(string.Format("{0}/{1}/api/v1/Ticket/DisableValue/{2}/{3}/{4}", vector), httpContent))
                    {
                        // WaitAll blocks the thread until the request ends. A faulted request
                        // throws here, outside the inner try, so it skips the status mapping below
                        // and goes straight to the outer catch.
                        Task.WaitAll(new Task[] { result });
                        try
                        {
                            // Any non-2xx status throws HttpRequestException, which sends control
                            // to the error mapping in the catch below.
                            result.Result.EnsureSuccessStatusCode();
                            //Devolvemos el valor
                            string strRes = result.Result.Content.ReadAsStringAsync().Result;
                            // Only the "data" member of the response JSON is deserialized. A null
                            // result becomes an exception with a fixed message instead of being
                            // returned.
                            return JsonConvert.DeserializeObject<ABHTicketValorResult>(JObject.Parse(strRes)["data"].ToString()) ?? throw new Exception("No ha sido posible obtener el valor desactivado.");
                        }
                        catch (HttpRequestException)
                        {
                            // Error mapping is checked in order: 401 first, then any body
                            // containing "credit" in any letter case, then a JSON body, then raw
                            // text. The body is read again for each check.
                            if (result.Result.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                                throw new Exception("Aplicación no autorizada para ejecutar este proceso.");
                            if (result.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                                throw new Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");

                            string errMsg = result.Result.Content.ReadAsStringAsync().Result;
                            // For a JSON error body, the "errors" member is logged and the "title"
                            // member becomes the exception message.
                            if (Util.IsJson(errMsg))
                            {
                                string strError = string.Format("{0}", (string)JsonConvert.DeserializeObject<dynamic>(errMsg)["errors"]?.ToString());
                                _logger.LogError(strError);
                                throw new Exception(JsonConvert.DeserializeObject<dynamic>(errMsg)["title"].ToString());
                            }
                            else
                            {
                                // A non-JSON body keeps only the text before an HTML doctype. For
                                // "Bad gateway<!DOCTYPE html>…" the message is "Bad gateway". When
                                // the doctype is at position 0 or absent (-1), pos > 0 fails and
                                // the whole body is kept.
                                int pos = errMsg.ToUpper().IndexOf("<!DOCTYPE HTML>");
                                if (pos > 0)
                                    errMsg = errMsg.Substring(0, pos);

                                _logger.LogError(errMsg);
                                throw new Exception(errMsg);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged with the method prefix before being rethrown to the
                // caller, including messages already logged at the mapping step.
                _logger.LogError("ABHTicket.DisableValor:" + ex.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// Eliminar un valor para un atributo determinado
        /// </summary>
        /// <returns></returns>
        private bool DeleteValor(ABHTicketValoresParams abhTicketValoresParams)
        {
            try
            {
                ABHToken abhToken = _abhService.GetToken(IdAplicacion);
                if (abhToken.error_description != null)
                    throw new Exception(string.Format("Error obteniendo Token ABH:{0}", abhToken.error_description));
                if (string.IsNullOrEmpty(abhToken.EndPointEntorno))
                    throw new Exception("No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración.");
                if (string.IsNullOrEmpty(abhToken.TenantId))
                    throw new Exception("No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP");
                using var handler = new HttpClientHandler();
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                handler.SslProtocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12;
                using (var httpClient = new HttpClient(handler))
                {
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", abhToken.access_token);

                    // The path layout is the same as in DisableValor with the DeleteValue route,
                    // sent as a DELETE with no body.
                    string[] vector = { abhToken.EndPointEntorno, abhToken.TenantId, abhTicketValoresParams.companyId, abhTicketValoresParams.fieldId, abhTicketValoresParams.id, };                    
                    using (Task<HttpResponseMessage> result = httpClient.DeleteAsync(string.Format("{0}/{1}/api/v1/Ticket/DeleteValue/{2}/{3}/{4}", vector)))
                    {
                        Task.WaitAll(new Task[] { result });
                        try
                        {
                            result.Result.EnsureSuccessStatusCode();
                            //Devolvemos el valor
                            string strRes = result.Result.Content.ReadAsStringAsync().Result;                            
                            // An empty success body counts as failure. Any other body gives true
                            // only when it is exactly "true", so "True" or a quoted "\"true\""
                            // returns false.
                            if (string.IsNullOrEmpty(strRes))
                                throw new Exception("No ha sido posible obtener el valor eliminado.");
                            return (strRes == "true");
                        }
                        catch (HttpRequestException)
                        {
                            // Same status and body mapping as DisableValor: unauthorized, credit,
                            // JSON title, then trimmed raw text.
                            if (result.Result.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                                throw new Exception("Aplicación no autorizada para ejecutar este proceso.");
                            if (result.Result.Content.ReadAsStringAsync().Result.ToLower().Contains("credit"))
                                throw new Exception("La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");

                            string errMsg = result.Result.Content.ReadAsStringAsync().Result;
                            if (Util.IsJson(errMsg))
                            {
                                string strError = string.Format("{0}", (string)JsonConvert.DeserializeObject<dynamic>(errMsg)["errors"]?.ToString());
                                _logger.LogError(strError);
                                throw new Exception(JsonConvert.DeserializeObject<dynamic>(errMsg)["title"].ToString());
                            }
                            else
                            {
                                int pos = errMsg.ToUpper().IndexOf("<!DOCTYPE HTML>");
                                if (pos > 0)
                                    errMsg = errMsg.Substring(0, pos);

                                _logger.LogError(errMsg);
                                throw new Exception(errMsg);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs with this method's prefix, then rethrows so the caller sees the mapped
                // message.
                _logger.LogError("ABHTicket.DeleteValor:" + ex.ToString());

                throw ex;
            }
        }


        /// <summary>
        /// Sincroniza los cambios en los clientes respecto a una empresa
        /// </summary>
        private void SyncClientes(string fieldId, ABHTicketEmpresasResult abhTicketEmpresasResult)
        {
            // conError builds up over all companies and operations. strError only holds the
            // message for the row being processed and is cleared after each record call.
            DataSet dsResultado;
            string strError = "";
            bool conError = false;

            try
            {
                // Each company is handled on its own. A company whose DataSet is null, has no
                // tables or has no rows in its first table is skipped.
                foreach (ABHTicketEmpresaResult abhTicketEmpresaResult in abhTicketEmpresasResult)
                {
                    dsResultado = ABHTicketClientesSync(abhTicketEmpresaResult.id);

                    if (dsResultado == null || dsResultado.Tables.Count == 0 || dsResultado.Tables[0].Rows.Count == 0)
                        continue;

                    //Creando Clientes
                    DataRow[] rowsCreados = dsResultado.Tables[0].Select("Operacion = 1");
                    // Rows are grouped by Operacion: 1 create, 2 disable, 3 activate, 4 update, 5
                    // delete. Within one company the groups always run in that order. A row with
                    // any other code is never selected.
                    foreach (DataRow row in rowsCreados)
                    {
                        ABHTicketValorResult abhTicketValorResult = null;
                        try
                        {
                            // The new value takes its label and value from the row and belongs to
                            // the row's IdTicketEmpresa company.
                            abhTicketValorResult = CreateValor(fieldId, new ABHTicketValorParams() { companyId = row["IdTicketEmpresa"].ToString(), label = row["Label"].ToString(), value = row["Value"].ToString() });
                        }
                        catch (Exception ex)
                        {
                            // The failure is only remembered. The row is still recorded below and
                            // the loop goes on.
                            strError = "Error creando: " + ex.Message;
                            conError = true;
                        }

                        if (abhTicketValorResult == null)
                            abhTicketValorResult = new ABHTicketValorResult()
                            {
                                id = null,
                                global = true,   //Siempre será true
                                active = true,  //Siempre será true
                                company_id = Convert.ToInt32(row["IdTicketEmpresa"]),
                                field = fieldId,
                                label = row["Label"].ToString(),
                                value = row["Value"].ToString()
                            };
                        // The local record is written whether or not creation succeeded. strError
                        // is empty on success and holds the failure text otherwise.
                        ABHTicketClienteCrear(abhTicketValorResult, strError);

                        // Cleared so the next row does not inherit this row's error text.
                        strError = "";
                    }

                    //Desactivando Clientes
                    DataRow[] rowsDesactivados = dsResultado.Tables[0].Select("Operacion = 2");
                    foreach (DataRow row in rowsDesactivados)
                    {
                        ABHTicketValorResult abhTicketValorResult = null;
                        try
                        {
                            // The remote value to disable is identified by company, field and the
                            // row's IdTicketCliente.
                            abhTicketValorResult = DesactivarValor(new ABHTicketValoresParams() { companyId = row["IdTicketEmpresa"].ToString(), fieldId = fieldId, id = row["IdTicketCliente"].ToString() });
                        }
                        catch (Exception ex)
                        {
                            strError = "Error desactivando: " + ex.Message;
                            conError = true;
                        }

                        // On failure the record is rebuilt from the row's own Global and Activo
                        // columns, so the stored state is the local one rather than a remote
                        // reply.
                        if (abhTicketValorResult == null)
                            abhTicketValorResult = new ABHTicketValorResult()
                            {
                                id = Convert.ToInt32(row["IdTicketCliente"]),
                                global = Convert.ToBoolean(row["Global"]),
                                active = Convert.ToBoolean(row["Activo"]),
                                company_id = Convert.ToInt32(row["IdTicketEmpresa"]),
                                field = fieldId,
                                label = row["Label"].ToString(),
                                value = row["Value"].ToString()
                            };

                        // Receives either the remote result or the row-based fallback, together
                        // with the error text or an empty string.
                        ABHTicketClienteActualizar(abhTicketValorResult, strError);

                        strError = "";
                    }

                    //Activando Clientes
                    DataRow[] rowsActivados = dsResultado.Tables[0].Select("Operacion = 3");
                    foreach (DataRow row in rowsActivados)
                    {
                        ABHTicketValorResult abhTicketValorResult = null;
                        try
                        {
                            // Follows the same pattern as disabling; only the remote call and the
                            // error prefix differ.
                            abhTicketValorResult = ActivarValor(new ABHTicketValoresParams() { companyId = row["IdTicketEmpresa"].ToString(), fieldId = fieldId, id = row["IdTicketCliente"].ToString() });
                        }
                        catch (Exception ex)
                        {
                            strError = "Error activando: " + ex.Message;
                            conError = true;
                        }

                        if (abhTicketValorResult == null)
                            abhTicketValorResult = new ABHTicketValorResult()
                            {
                                id = Convert.ToInt32(row["IdTicketCliente"]),
                                global = Convert.ToBoolean(row["Global"]),
                                active = Convert.ToBoolean(row["Activo"]),
                                company_id = Convert.ToInt32(row["IdTicketEmpresa"]),
                                field = fieldId,
                                label = row["Label"].ToString(),
                                value = row["Value"].ToString()
                            };

                        ABHTicketClienteActualizar(abhTicketValorResult, strError);

                        strError = "";
                    }

                    //Actualizando datos de los clientes
                    DataRow[] rowsActualizados = dsResultado.Tables[0].Select("Operacion = 4");
                    foreach (DataRow row in rowsActualizados)
                    {
                        ABHTicketValorResult abhTicketValorResult = null;
                        try
                        {
                            // An update sends both the identifying parameters and the new label
                            // and value taken from the row.
                            abhTicketValorResult = ActualizarValor(new ABHTicketValoresParams() { companyId = row["IdTicketEmpresa"].ToString(), fieldId = fieldId, id = row["IdTicketCliente"].ToString() }, new ABHTicketValorParams() { companyId = row["IdTicketEmpresa"].ToString(), label = row["Label"].ToString(), value = row["Value"].ToString() });
                        }
                        catch (Exception ex)
                        {
                            strError = "Error actualizando: " + ex.Message;
                            conError = true;
                        }

                        if (abhTicketValorResult == null)
                            abhTicketValorResult = new ABHTicketValorResult()
                            {
                                id = Convert.ToInt32(row["IdTicketCliente"]),
                                global = Convert.ToBoolean(row["Global"]),
                                active = Convert.ToBoolean(row["Activo"]),
                                company_id = Convert.ToInt32(row["IdTicketEmpresa"]),
                                field = fieldId,
                                label = row["Label"].ToString(),
                                value = row["Value"].ToString()
                            };

                        ABHTicketClienteActualizar(abhTicketValorResult, strError);

                        strError = "";
                    }

                    //Eliminando Clientes
                    DataRow[] rowsEliminados = dsResultado.Tables[0].Select("Operacion = 5");
                    foreach (DataRow row in rowsEliminados)
                    {
                        // The parameters are built before the try so the same object reaches
                        // ABHTicketClienteEliminar whether or not EliminarValor succeeded. Its
                        // return value is not used.
                        ABHTicketValoresParams abhTicketValoresParams = new ABHTicketValoresParams() { fieldId = fieldId, companyId = row["IdTicketEmpresa"].ToString(), id = row["IdTicketCliente"].ToString() };
                        try
                        {
                            EliminarValor(abhTicketValoresParams);
                        }
                        catch (Exception ex)
                        {
                            strError = "Error eliminando: " + ex.Message;
                            conError = true;
                        }

                        // The deletion is recorded locally even after a failed remote call, with
                        // the failure text attached.
                        ABHTicketClienteEliminar(abhTicketValoresParams, strError);

                        strError = "";
                    }
                }

                // One summary exception is raised only after every company is processed. The
                // individual messages exist only in the records passed to the ABHTicketCliente
                // methods.
                if (conError)
                    throw new Exception("Acción ejecutada con errores. " +
                                        "Revise el mantenimiento para consultar los errores.");
            }
            catch (Exception ex)
            {
                // Exceptions not caught per row, from ABHTicketClientesSync, the Convert calls or
                // the record methods, stop the whole sync and are logged here with the summary
                // error.
                _logger.LogError("ABHTicket.SyncClientes:" + ex.ToString());
                throw ex;
            }
        }
    }
}
