/*
 * Connects the ERP to the ABHTicket service and copies its data into local tables. Configurado
 * reads the stored API credentials, logs a User in and writes that session into the shared
 * DatabaseContext. Each public sync method pairs a remote fetch with a matching write step, and
 * Sincronizar runs those steps one after another while collecting a text message for each step
 * that fails. GetGastosFiltro shows the HTTP pattern: get a token from ABHService, check it, send
 * a bearer-authenticated GET, wait for it synchronously and turn failed responses into readable
 * exceptions.
 */
using CalneRel.Services;
using ApiControllers;
using ApiObjects;
using ApiUtilities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace ApiObjects
{
    public partial class ABHTicket
    {
        /// <summary>
        /// Injected dependencies. _dbOptions and _dbContext are used both to open the Connection
        /// and to build the User, and Configurado writes session values into _dbContext, so any
        /// other code holding the same context sees them.
        /// </summary>
        private readonly IConfiguration _iconfiguration;
        private readonly IOptions<DatabaseOptions> _dbOptions;
        private readonly DatabaseContext _dbContext;
        private readonly ILogger<ABHTicketController> _logger;
        private readonly ABHService _abhService;
        /// <summary>
        /// Only stores the arguments. Nothing is checked for null, so a missing dependency shows up
        /// only when a method uses it.
        /// </summary>
        public ABHTicket(IConfiguration iconfiguration, IOptions<DatabaseOptions> dbOptions, ABHService abhService, ILogger<ABHTicketController> logger, DatabaseContext dbContext)
        {
            _iconfiguration = iconfiguration;
            _dbOptions = dbOptions;
            _abhService = abhService;
            _logger = logger;
            _dbContext = dbContext;
        }
        /// <summary>
        /// Sent to ABHService.GetToken and to the User constructor. The SQL in Configurado repeats
        /// the same literal, so renaming the application means changing both places.
        /// </summary>
        private readonly string IdAplicacion = "ABHTicket";
        /// <summary>
        /// Obtiene la sesión para el proceso de integración
        /// </summary>
        /// <param name="currentUser"></param>
        /// <returns></returns>
        public bool Configurado(ref User currentUser)
        {
            // Every failure here is logged and returned as false, including decryption and login
            // errors. A caller therefore cannot tell a missing configuration apart from a broken
            // one.
            try
            {
                Connection _connection = new Connection(_dbOptions, _dbContext);
                // IsNull turns NULL into an empty string, so the row comes back only when
                // ClientId, ClientSecret and TenantId all hold text. If any one of the three is
                // missing, the integration counts as not configured.
                DataSet dataSet = _connection.GetDataSet("SELECT UsuarioAPI, PasswordAPI FROM ABH_Integraciones WHERE IdAplicacion = 'ABHTicket' AND IsNull(ClientId, '') <> '' AND IsNull(ClientSecret, '') <> '' AND IsNull(TenantId, '') <> ''", CommandType.Text, "ABH_Integraciones", "Integraciones", null);

                // Only the first row is read. It must hold both a user name and a password,
                // otherwise the method returns false without trying to log in.
                if (dataSet == null || dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0 || string.IsNullOrEmpty(dataSet.Tables[0].Rows[0]["UsuarioAPI"].ToString()) || string.IsNullOrEmpty(dataSet.Tables[0].Rows[0]["PasswordAPI"].ToString()))
                {
                    return false;
                }

                ApiEncryption _apiEncryption = new ApiEncryption();
                string user_name = dataSet.Tables[0].Rows[0]["UsuarioAPI"].ToString();
                // The password is stored AES-encrypted and is decrypted just before use. The
                // second argument is passed exactly as shown.
                string passwordSAG = _apiEncryption.AESDecrypt(dataSet.Tables[0].Rows[0]["PasswordAPI"].ToString(), false);
                // The ref parameter is replaced with a new User, so the caller's variable points
                // at this session even when the method later returns false.
                currentUser = new User(user_name, passwordSAG, IdAplicacion, Environment.MachineName, _dbOptions);
                currentUser.Login();

                if (currentUser == null)
                {
                    throw new Exception($"Error estableciendo la sesión. Verifique usuario y contraseña.");
                }
                // Copies the user name, application id and session document id into the shared
                // context, so later database work through _dbContext runs under this session.
                _dbContext.UsuarioContexto = currentUser.UserName;
                _dbContext.IdAplicacion = currentUser.ApplicationID;
                _dbContext.IdDocSesion = currentUser.IdDocSesion;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("ABHTicket.Configurado:" + ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Sincroniza los registros para un fieldId en concreto.
        /// </summary>
        /// <param name="fieldId"></param>
        /// <returns></returns>
        public void SincronizarValores(string fieldId)
        {
            try
            {
                // The current remote user's id chooses which companies are fetched. Both remote
                // calls happen before the switch, so even an unsupported fieldId costs two
                // requests before it throws.
                ABHTicketUsuarioResult abhTicketUsuarioResult = UsuarioActual();

                ABHTicketEmpresasResult abhTicketEmpresasResult = GetEmpresasUsuario(abhTicketUsuarioResult.id.ToString());

                // Only the exact lowercase strings "client" and "project" are handled. Any other
                // value, including a different letter case, ends in the default exception.
                switch (fieldId)
                {
                    case "client":
                        SyncClientes(fieldId, abhTicketEmpresasResult);
                        break;
                    case "project":
                        SyncProyectos(fieldId, abhTicketEmpresasResult);
                        break;
                    default:
                        throw new Exception($"Operación de sincronización {fieldId} no contemplada.");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Runs the full sync in a fixed order: companies, users, categories, payment forms, cost
        /// centres, projects, clients. Each step has its own try, so one failure does not stop the
        /// steps after it. An error from UsuarioActual escapes to the outer catch and stops
        /// everything.
        /// </summary>
        public string Sincronizar()
        {
            string responseMessage = "";
            try
            {
                // The id of the current user is needed only by the company step.
                // SincronizarValores later fetches the current user and its companies again for
                // both projects and clients.
                ABHTicketUsuarioResult abhTicketUsuarioResult = this.UsuarioActual();

                //Empresas
                try
                {
                    // Companies receive the user id fetched above. The return value is ignored;
                    // only a thrown exception counts as failure.
                    Empresas(abhTicketUsuarioResult.id.ToString());
                }
                catch
                {
                    // The bare catch drops the exception itself. Only this fixed sentence and a
                    // line break reach the caller, so details must come from whatever the step
                    // logged itself.
                    responseMessage += $"Se ha producido un error sincronizando las empresas.{Environment.NewLine}";
                }

                //UsuariosEmpresa
                try
                {
                    Usuarios();
                }
                catch
                {
                    responseMessage += $"Se ha producido un error sincronizando los usuarios.{Environment.NewLine}";
                }
                try
                {
                    Categorias();
                }
                catch
                {
                    responseMessage += $"Se ha producido un error sincronizando los tipos de gastos.{Environment.NewLine}";
                }
                try
                {
                    FormasPago();
                }
                catch
                {
                    responseMessage += $"Se ha producido un error sincronizando las formas de pago.{Environment.NewLine}";
                }
                try
                {
                    CentrosCoste();
                }
                catch
                {
                    responseMessage += $"Se ha producido un error sincronizando los centros de coste.{Environment.NewLine}";
                }

                //Values Projects
                try
                {
                    // Projects run before clients. Each call repeats the user and company lookups,
                    // and a failure in one does not block the other.
                    SincronizarValores("project");
                }
                catch
                {
                    responseMessage += $"Se ha producido un error sincronizando los proyectos.{Environment.NewLine}";
                }

                //Values Clients
                try
                {
                    SincronizarValores("client");
                }
                catch
                {
                    responseMessage += $"Se ha producido un error sincronizando los clientes.{Environment.NewLine}";
                }

                // An empty message means every step finished without throwing. For example, if
                // users and clients fail, the result is two error lines followed by the closing
                // advice sentence.
                if (string.IsNullOrEmpty(responseMessage))
                {
                    return "Acción ejecutada correctamente.";
                }
                else
                {
                    return responseMessage += $"Revise los mantenimientos correspondientes para consultar los errores y lanzar la sincronización.";
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #region Gastos
        /// <summary>
        /// Obtiene los gastos para un filtro de consulta determinado.
        /// </summary>
        /// <param name="abhTicketGastosParams"></param>
        /// <returns></returns>
        private ABHTicketGastosResult GetGastosFiltro(ABHTicketGastosParams abhTicketGastosParams)
        {
            // The token must carry no error_description, a non-empty EndPointEntorno and a
            // non-empty TenantId. Each missing piece raises its own message before any HTTP call
            // is made.
            try
            {
                ABHToken abhToken = _abhService.GetToken(IdAplicacion);
                if (abhToken.error_description != null)
                {
                    throw new Exception($"Error obteniendo Token ABH:{abhToken.error_description}");
                }
                if (string.IsNullOrEmpty(abhToken.EndPointEntorno))
                {
                    throw new Exception($"No se ha podido recuperar la URL de acceso a ABHTicket. Compruebe la configuración.");
                }

                if (string.IsNullOrEmpty(abhToken.TenantId))
                {
                    throw new Exception($"No se ha podido recuperar el identificador de empresa de ABHTicket. Compruebe la configuración desde el ERP");
                }

                // A new handler and client are created and disposed on every call. The handler
                // uses manual client-certificate options and allows the TLS versions listed below.
                using (HttpClientHandler httpClientHandler = new HttpClientHandler())
                {
                    httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                    httpClientHandler.SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;

                    using (HttpClient httpClient = new HttpClient(httpClientHandler))
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", abhToken.access_token);
                        // The URL is built as endpoint/tenant/api/v1/Ticket/GetExpenses?status=S,
                        // and &date_min=A and &date_max=B are added only when those values are
                        // non-empty. Status is always present. Values are inserted as given, so
                        // callers must pass them already in query-string form.
                        string getExpensesUrl = $"{abhToken.EndPointEntorno}/{abhToken.TenantId}/api/v1/Ticket/GetExpenses?status={abhTicketGastosParams.status}";
                        if (!string.IsNullOrEmpty(abhTicketGastosParams.date_min))
                        {
                            getExpensesUrl += $"&date_min={abhTicketGastosParams.date_min}";
                        }
                        if (!string.IsNullOrEmpty(abhTicketGastosParams.date_max))
                        {
                            getExpensesUrl += $"&date_max={abhTicketGastosParams.date_max}";
                        }
                        using (Task<HttpResponseMessage> getExpensesTask = httpClient.GetAsync(getExpensesUrl))
                        {
                            // Blocks the calling thread until the response arrives. If the request
                            // itself fails, for example on a network error, the exception comes
                            // out of the wait, skips the inner catch, and is logged and rethrown
                            // by the outer catch.
                            Task.WaitAll(getExpensesTask);

                            try
                            {
                                // Any non-2xx status throws HttpRequestException into the catch
                                // below. A body that deserializes to null is turned into its own
                                // exception.
                                getExpensesTask.Result.EnsureSuccessStatusCode();
                                string content = getExpensesTask.Result.Content.ReadAsStringAsync().Result;
                                return JsonConvert.DeserializeObject<ABHTicketGastosResult>(content) ?? throw new Exception("No ha sido posible obtener los gastos.");
                            }
                            catch (HttpRequestException)
                            {
                                // A 401 response is reported with a fixed message, and the body is
                                // not read.
                                if (getExpensesTask.Result.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    throw new Exception($"Aplicación no autorizada para ejecutar este proceso.");
                                }

                                string responseMessage = getExpensesTask.Result.Content.ReadAsStringAsync().Result;

                                // Any error body containing "credit", in any letter case, is
                                // reported as having no credits left. This check runs before the
                                // JSON or HTML handling.
                                if (responseMessage.ToLower().Contains("credit"))
                                {
                                    throw new Exception($"La aplicación no tiene créditos disponibles para ejecutar el proceso. Contacte con el administrador del sistema.");
                                }

                                // For JSON bodies the "errors" member is only logged. The "title"
                                // member becomes the exception message the caller sees.
                                if (Util.IsJson(responseMessage))
                                {
                                    string errorMessageAPI = $"{JsonConvert.DeserializeObject<dynamic>(responseMessage)["errors"]?.ToString()}";
                                    _logger.LogError(errorMessageAPI);
                                    throw new Exception(JsonConvert.DeserializeObject<dynamic>(responseMessage)["title"].ToString());
                                }
                                else
                                {
                                    // Keeps only the text in front of an HTML document. For "Bad
                                    // gateway<!DOCTYPE html>...", the message becomes "Bad
                                    // gateway". Because the test is > 0, a body that starts with
                                    // the doctype is kept whole.
                                    int indexOfHTML = responseMessage.ToUpper().IndexOf("<!DOCTYPE HTML>");
                                    if (indexOfHTML > 0)
                                    {
                                        responseMessage = responseMessage.Substring(0, indexOfHTML);
                                    }

                                    _logger.LogError(responseMessage);
                                    throw new Exception(responseMessage);
                                }


                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception passes through here, so errors already logged above are written
                // to the log a second time with the full exception text.
                _logger.LogError($"ABHTicket.GestGastosFiltro:" + ex.ToString());
                throw ex;
            }
        }
        /// <summary>
        /// Obtiene y sincroniza Gastos desde un filtro de consulta.
        /// </summary>
        /// <param name="abhTicketGastosParams"></param>
        /// <returns></returns>
        public string Gastos(ABHTicketGastosParams abhTicketGastosParams)
        {
            try
            {
                // The sync runs only if the fetch succeeded. An empty result is passed to
                // SyncGastos unchanged.
                ABHTicketGastosResult abhTicketGastosResult = GetGastosFiltro(abhTicketGastosParams);

                SyncGastos(abhTicketGastosResult);

                return "Acción realizada con éxito";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Obtiene y sincroniza un registro de gasto concreto para un id determinado.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public string Gasto(string id)
        {
            try
            {
                ABHTicketGastoResult abhTicketGastoResult = GetGastoId(id);

                // Wraps the single expense in a list-shaped result, so one expense and many
                // expenses go through the same SyncGastos path.
                ABHTicketGastosResult abhTicketGastosResult = new ABHTicketGastosResult
                {
                    data = new List<ABHTicketGastoResult>() { abhTicketGastoResult }
                };

                SyncGastos(abhTicketGastosResult);

                return "Acción realizada con éxito";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Obtiene la imagen de un ticket
        /// </summary>
        /// <param name="remoteUri"></param>
        /// <returns></returns>
        public string GastoImagen(string remoteUri)
        {
            try
            {
                // Passes the URI straight through. Any exception reaches the caller.
                return GetGastoImagen(remoteUri);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region Usuarios
        /// <summary>
        /// Obtiene y sincroniza los usuarios de una empresa.
        /// </summary>
        /// <returns></returns>
        public string Usuarios()
        {
            try
            {
                // Fetches all users and hands the whole result to the write step. The fixed
                // success text is returned only if neither call threw.
                ABHTicketUsuariosResult abhTicketUsuariosResult = GetUsuarios();

                ABHTicketUsuarioCrear(abhTicketUsuariosResult);

                return "Acción realizada con éxito";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Obtiene el usuario actual de la sesión
        /// </summary>
        /// <returns></returns>
        public ABHTicketUsuarioResult UsuarioActual()
        {
            try
            {
                return GetUsuarioActual();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Obtiene y sincroniza un usuario para un id concreto.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public string Usuario(string id)
        {
            try
            {
                ABHTicketUsuarioResult abhTicketUsuarioResult = GetUsuarioId(id);

                // Same wrapping as for expenses, so a single user is written by the same routine
                // that handles the full list.
                ABHTicketUsuariosResult abhTicketUsuariosResult = new ABHTicketUsuariosResult
                {
                    data = new List<ABHTicketUsuarioResult>() { abhTicketUsuarioResult }
                };

                ABHTicketUsuarioCrear(abhTicketUsuariosResult);

                return "Acción realizada con éxito";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region Empresas
        /// <summary>
        /// Obtiene y sincroniza las empresas bajo un id de usuario determinado.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public string Empresas(string userId)
        {
            try
            {
                // The companies fetched depend on the given user id. Sincronizar passes the id of
                // the current session user.
                ABHTicketEmpresasResult abhTicketEmpresasResult = GetEmpresasUsuario(userId);

                ABHTicketEmpresaCrear(abhTicketEmpresasResult);

                return "Acción realizada con éxito";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region Categorias
        /// <summary>
        /// Obtiene y sincroniza las categorías.
        /// </summary>
        /// <returns></returns>
        public string Categorias()
        {
            try
            {
                // Categories are the expense types, which is why Sincronizar's error text calls
                // them tipos de gastos.
                ABHTicketCategoriasResult abhTicketCategoriasResult = GetCategorias();

                ABHTicketCategoriaCrear(abhTicketCategoriasResult);

                return "Acción realizada con éxito";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region FormasPago
        /// <summary>
        /// Obtiene y sincroniza las formas de pago.
        /// </summary>
        /// <returns></returns>
        public string FormasPago()
        {
            try
            {
                // Fetch and write follow the same pattern as the other catalogue methods. Only an
                // exception signals failure.
                ABHTicketFormasPagoResult abhTicketFormasPagoResult = GetFormasPago();

                ABHTicketFormaPagoCrear(abhTicketFormasPagoResult);

                return "Acción realizada con éxito";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region CentrosCoste        
        /// <summary>
        /// Obtiene y sincroniza los centros de coste.
        /// </summary>
        /// <returns></returns>
        public string CentrosCoste()
        {
            try
            {
                // The fixed success text is returned only after both the fetch and the write
                // finished without throwing.
                ABHTicketCentrosCosteResult abhTicketCentrosCosteResult = GetCentrosCoste();

                ABHTicketCentroCosteCrear(abhTicketCentrosCosteResult);

                return "Acción realizada con éxito";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region Values
        /// <summary>
        /// Obtiene la lista de valores de un campo determinado.
        /// </summary>
        /// <param name="fieldId"></param>
        /// <returns></returns>
        public ABHTicketValoresResult Valores(string fieldId)
        {
            try
            {
                // The value methods below only forward to the remote calls and return their
                // results. Unlike the sync methods, they write nothing locally.
                return GetValores(fieldId);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Obtiene el detalle de un valor determinado.
        /// </summary>
        /// <param name="abhTicketValoresParams"></param>
        /// <returns></returns>
        public ABHTicketValorResult Valor(ABHTicketValoresParams abhTicketValoresParams)
        {
            try
            {
                return GetValor(abhTicketValoresParams);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Crea un valor para un campo determinado.
        /// </summary>
        /// <param name="fieldId"></param>
        /// <param name="abhTicketValorParams"></param>
        /// <returns></returns>
        public ABHTicketValorResult CrearValor(string fieldId, ABHTicketValorParams abhTicketValorParams)
        {
            try
            {
                // Creation is keyed by fieldId, while update, activation, deactivation and
                // deletion use the ABHTicketValoresParams object to pick the value.
                return CreateValor(fieldId, abhTicketValorParams);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Actualiza los datos de un valor para un campo determinado.
        /// </summary>
        /// <param name="abhTicketValoresParams"></param>
        /// <param name="abhTicketValorParams"></param>
        /// <returns></returns>
        public ABHTicketValorResult ActualizarValor(ABHTicketValoresParams abhTicketValoresParams, ABHTicketValorParams abhTicketValorParams)
        {
            try
            {
                return UpdateValor(abhTicketValoresParams, abhTicketValorParams);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Activa un valor para un campo determinado.
        /// </summary>
        /// <param name="abhTicketValoresParams"></param>
        /// <returns></returns>
        public ABHTicketValorResult ActivarValor(ABHTicketValoresParams abhTicketValoresParams)
        {
            try
            {
                return ActiveValor(abhTicketValoresParams);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Desactiva un valor para un campo determinado.
        /// </summary>
        /// <param name="abhTicketValoresParams"></param>
        /// <returns></returns>
        public ABHTicketValorResult DesactivarValor(ABHTicketValoresParams abhTicketValoresParams)
        {
            try
            {
                return DisableValor(abhTicketValoresParams);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Elimina un valor para un campo determinado.
        /// </summary>
        /// <param name="abhTicketValoresParams"></param>
        /// <returns></returns>
        public bool EliminarValor(ABHTicketValoresParams abhTicketValoresParams)
        {
            try
            {
                // Returns the boolean from DeleteValor unchanged. Exceptions are rethrown to the
                // caller.
                return DeleteValor(abhTicketValoresParams);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
    }
}
