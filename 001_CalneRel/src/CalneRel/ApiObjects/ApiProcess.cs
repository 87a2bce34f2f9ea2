/*
 * Runs the API layer's database requests in three ways: paged XML reads of a table or view, direct
 * stored procedure calls that are allowed only when listed in API_EXEC, and XML request documents
 * passed to the RenraviaAPI procedure. The public methods either build an APIDocument and hand it
 * to ExecRenraviaAPI, or call the SQL themselves. Every path that talks to the database retries a
 * deadlocked attempt, up to NumeroReintentos extra times with TiempoReintentos milliseconds
 * between tries, and clears the Connection's info-message state between steps. Results come back
 * as XmlDocument, mostly wrapped in an ApiResponse element, and ExecProcess may then run a class
 * method named in the reply.
 */
using CalneRel.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace ApiObjects
{
    public class ApiProcess
    {
        /// <summary>
        /// May be null; each retrying method then falls back to 1 retry and a 0 ms wait, so at most
        /// two attempts.
        /// </summary>
        readonly IOptions<DatabaseOptions> _dbOptions;
        readonly ILogger<ApiProcess> _logger;
        readonly IConfiguration _iconfiguration;
        /// <summary>
        /// The logger comes from RenraviaServiceLocator, not from a parameter, so the locator must
        /// be ready before any instance is built, including the fresh instances made inside
        /// GetCollection, ExecSysProcess and ObjectProcess.
        /// </summary>
        public ApiProcess(IOptions<DatabaseOptions> dbOptions,  IConfiguration iconfiguration)
        {
            _dbOptions = dbOptions;
            _logger = RenraviaServiceLocator.Current.GetService<ILogger<ApiProcess>>();
            _iconfiguration = iconfiguration;
        }

        #region Public Methods
        /// <summary>
        /// Wraps a single read request (Type "V") in an APIDocument, with the columns, source and
        /// filter placed in a Statement, and sends it through ExecRenraviaAPI. Unlike the paged
        /// overload, it runs no blacklist check and does not build the SQL text here.
        /// </summary>
        public XmlDocument GetCollection(string objectName, string selectColumns = "", string filter = "", Connection connection = null)
        {
            try
            {
                using (APIDocument apiDocument = new APIDocument()
                {
                    RenraviaAPI = new List<RenraviaAPIElement>
                    {
                        new RenraviaAPIElement()
                        {
                            Order = 1,
                            Type = "V",
                            Name = $"Consulta de {objectName}",
                            Statement = new StatementElement()
                            {
                                Select = selectColumns,
                                From = objectName,
                                Where = filter,
                            }
                        }
                    }
                })
                {
                    // sysProcess is false, which makes ExecRenraviaAPI pass true as the fourth
                    // argument to SetSQLString; the document is disposed once the reply is back.
                    return new ApiProcess(_dbOptions, _iconfiguration).ExecRenraviaAPI(SerializeApiDocument(apiDocument), connection, false);
                }
            }
            catch (Exception ex)
            {
                // Only the message survives; the inner exception type and stack are not carried
                // on.
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Builds and runs one paged SELECT as XML. The order is: blacklist the caller's fragments,
        /// check that the named object exists in sys.objects, run the query, and always run REVERT.
        /// Each attempt is retried on deadlock, and the rows are wrapped in an ApiResponse whose
        /// element is named after the source.
        /// </summary>
        public XmlDocument GetCollection(DatosPaginadosParams ParamsConsulta, Connection connection)
        {
            XmlDocument oApiResponse = new XmlDocument();
            XmlDocument responseTable = new XmlDocument();
            // Status is not reassigned in this method, so the response element carries -1.
            int Status = -1;
            // The loop below runs while the counter is at least 0, so NumeroReintentos = 3 allows
            // four attempts (3, 2, 1, 0) before the last deadlock is rethrown.
            int retrys = _dbOptions != null ? _dbOptions.Value.NumeroReintentos : 1;
            int retryrate = _dbOptions != null ? _dbOptions.Value.TiempoReintentos : 0;
            try
            {
                // All four fragments are pasted as raw text into the command at 116, so each is
                // screened against the term list first; null or empty fragments pass.
                CheckBlackList(ParamsConsulta.Select);
                CheckBlackList(ParamsConsulta.From);
                CheckBlackList(ParamsConsulta.Where);
                CheckBlackList(ParamsConsulta.OrderBy);
                // A null or 0 page size gives no TOP clause, so every matching row is returned.
                string strPaginationSize = ParamsConsulta.PaginationSize.GetValueOrDefault() == 0 ? "" : $"TOP {ParamsConsulta.PaginationSize}";
                string strSelectColumns = string.IsNullOrEmpty(ParamsConsulta.Select) ? "*" : ParamsConsulta.Select;
                string strTable = ParamsConsulta.From;
                string strWhere = string.IsNullOrEmpty(ParamsConsulta.Where) ? "" : $"WHERE {ParamsConsulta.Where}";
                // ROW_NUMBER() needs an ORDER BY inside OVER, so (SELECT 1) provides a constant
                // ordering when the caller gives none; the same clause also orders the outer
                // result.
                string strOrderBy = string.IsNullOrEmpty(ParamsConsulta.OrderBy) ? "ORDER BY (SELECT 1)" : $"ORDER BY {ParamsConsulta.OrderBy}";
                // The check runs on the built string, "WHERE …", so a filter holding ORDER BY is
                // refused before it could produce two ORDER BY clauses.
                if (strWhere.IndexOf("ORDER BY", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new Exception($"La cláusula WHERE '{strWhere}' no debe de contener una instrucción ORDER BY. Modifique la configuración del origen de datos.");
                }

                // The connection is opened once, and every retry reuses it.
                using (SqlConnection conn = connection.GetConnection())
                {
                    conn.Open();
                    while (retrys >= 0)
                    {
                        try
                        {
                            // The existence check uses @ObjectName as a parameter. SetSQLString is
                            // given the check text, and its result also seeds the second command,
                            // whose text is replaced at 116.
                            string strQuery = connection.SetSQLString("IF NOT EXISTS (SELECT 1 FROM sys.Objects WHERE object_id = OBJECT_ID(@ObjectName)) RAISERROR('Ejecución no permitida. La tabla o vista no existe.',12,1)", false, true, true, false);
                            using (SqlCommand cmd = new SqlCommand(strQuery, conn))
                            {
                                cmd.CommandTimeout = 0;
                                // OBJECT_ID resolves the From value, so a schema-qualified name
                                // such as dbo.Clientes works here as well.
                                cmd.Parameters.AddWithValue("@ObjectName", ParamsConsulta.From.ToString());
                                cmd.ExecuteScalar();
                                // A non-empty info message after the check, such as the RAISERROR
                                // text for a missing object, is turned into a ProcException
                                // carrying sqlState.
                                if (!string.IsNullOrEmpty(connection.sqlInfoMessage))
                                {
                                    throw new ProcException(connection.sqlInfoMessage, connection.sqlState);
                                }
                            }
                            // Cleared so that messages from the check are not mistaken for errors
                            // of the data query.
                            connection.ResetConnectionInfo();
                            try
                            {
                                try
                                {
                                    using (SqlCommand cmd = new SqlCommand(strQuery, conn))
                                    {
                                        cmd.CommandTimeout = 0;
                                        cmd.CommandType = CommandType.Text;
                                        // Example: size 50, no Select, From Clientes, Where
                                        // Activo=1, no OrderBy gives "SELECT TOP 50 ROW_NUMBER()
                                        // OVER(ORDER BY (SELECT 1)) p_rownumber, * FROM Clientes
                                        // WHERE Activo=1 ORDER BY (SELECT 1) FOR XML PATH('R'),
                                        // root ('Data')", so each row is an R element under Data.
                                        cmd.CommandText = $"SELECT {strPaginationSize} ROW_NUMBER() OVER({strOrderBy}) p_rownumber, {strSelectColumns} FROM {strTable} {strWhere} {strOrderBy} FOR XML PATH('R'), root ('Data')";
                                        using XmlReader responseReader = cmd.ExecuteXmlReader();
                                        // Only messages with a state above 1 stop the read here.
                                        if (connection.sqlState > 1 && !string.IsNullOrEmpty(connection.sqlInfoMessage))
                                        {
                                            throw new Exception(connection.sqlInfoMessage);
                                        }
                                        responseTable.Load(responseReader);
                                        // The Data root is nested in an oXML element so that the
                                        // rows form one element that can become the response's
                                        // Row.
                                        responseTable.InnerXml = $"<oXML>{responseTable.InnerXml}</oXML>";
                                    }
                                }
                                catch (ProcException ex)
                                {
                                    throw ex;
                                }
                                catch (Exception ex)
                                {
                                    // When the server left an info message, that text replaces the
                                    // client exception's message.
                                    throw new ProcException(string.IsNullOrEmpty(connection.sqlInfoMessage) ? ex.Message : connection.sqlInfoMessage, connection.sqlState);
                                }
                            }
                            finally
                            {
                                // REVERT runs after every attempt, whether it succeeded or failed,
                                // and returns the session to the caller's security context; an
                                // info message from it is raised as a ProcException.
                                connection.ResetConnectionInfo();
                                using (SqlCommand cmdreverting = new SqlCommand("REVERT;", conn))
                                {
                                    cmdreverting.CommandTimeout = 0;
                                    cmdreverting.ExecuteScalar();
                                    if (!string.IsNullOrEmpty(connection.sqlInfoMessage))
                                    {
                                        throw new ProcException(connection.sqlInfoMessage, connection.sqlState);
                                    }
                                }
                            }
                            // Success ends the loop by pushing the counter below 0.
                            retrys = -1;
                        }
                        catch (Exception ex)
                        {
                            // Only deadlocks, as judged by Connection.IsDeadLockException, are
                            // retried: each one uses up a retry, clears the message state and
                            // waits retryrate ms. Any other error is logged and rethrown at once.
                            if (connection.IsDeadLockException(ex))
                            {
                                _logger.LogDebug("{Origen} {Intentos} {Parametros} {Error}", "INTERBLOQUEO: DatosPaginados", retrys, JsonConvert.SerializeObject(ParamsConsulta), ex.Message);
                                retrys--;
                                connection.ResetConnectionInfo();
                                Thread.Sleep(retryrate);
                            }
                            else
                            {
                                _logger.LogError("{Origen} {Parametros} {Error}", "DatosPaginados", JsonConvert.SerializeObject(ParamsConsulta), ex.Message);
                                retrys = -1;
                            }
                            if (retrys < 0)
                            {
                                // A bare throw keeps the original exception, which the outer
                                // handlers below pass on or wrap.
                                throw;
                            }
                        }
                    }
                }
                
                using (ApiResponse oApiResponseRetorno = new ApiResponse()
                {
                    RenraviaAPI = new List<APIResponseElement> {
                        new APIResponseElement()
                        {
                            Order = 1,
                            Name = ParamsConsulta.From,
                            Status = Status,
                            Data = new APIResponseElement.DataElement()
                            {
                                Row = responseTable
                            }
                        }
                    }
                })
                {
                    // The serialized ApiResponse is copied into a new document through its
                    // InnerXml.
                    oApiResponse.LoadXml(SerializeApiDocument(oApiResponseRetorno).InnerXml);
                }
                return oApiResponse;
            }
            catch (ProcException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw new ProcException(ex.Message, connection.sqlState);
            }
        }
        /// <summary>
        /// Turns a JSON object into procedure parameters, runs the procedure through ExecDirect,
        /// and then lets ExecInvoke add any APIExec result to the same reply.
        /// </summary>
        public XmlDocument ExecProcess(string processName, JObject processParams, Connection connection)
        {
            XmlDocument oApiResponse = null;
            try
            {
                var execParams = new ExecParams() { Parameters = new List<ParameterElement>() };
                // A null object yields an empty parameter list, so the procedure runs with every
                // parameter sent as NULL.
                if (processParams != null)
                {
                    // Each property becomes one parameter named after the key. A value of exactly
                    // "OUTPUT" marks the parameter with Type OUTPUT and a null value; for example,
                    // {"Id":5,"Res":"OUTPUT"} gives Id = "5" and Res with no value. The direction
                    // really used comes from DeriveParameters in ExecDirect.
                    foreach (JProperty jp in processParams.Properties())
                    {
                        ParameterElement parameter = new ParameterElement()
                        {
                            Name = jp.Name,
                            Parameter = jp.Value.ToString() == "OUTPUT" ? null : jp.Value.ToString()
                        };
                        if (jp.Value.ToString() == "OUTPUT")
                        {
                            parameter.Type = "OUTPUT";
                        }
                        execParams.Parameters.Add(parameter);
                    }
                }
                oApiResponse = ExecDirect(processName, execParams, connection);
                ExecInvoke(ref oApiResponse);
                return oApiResponse;
            }
            catch (ProcException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw new ProcException(ex.Message, connection.sqlState);
            }
        }
        /// <summary>
        /// Sends a procedure request (Type "P") with the given parameters through ExecRenraviaAPI.
        /// </summary>
        public XmlDocument ExecSysProcess(string processName, ExecParams processParams, Connection connection)
        {
            try
            {
                using (APIDocument apiDocument = new APIDocument()
                {
                    RenraviaAPI = new List<RenraviaAPIElement>
                    {
                        new RenraviaAPIElement()
                        {
                            Order = 1,
                            Type = "P",
                            Name = processName,
                            Parameters = processParams.Parameters
                        }
                    }
                })
                {
                    // This is the only caller that passes sysProcess = true, which makes false the
                    // fourth argument to SetSQLString.
                    return new ApiProcess(_dbOptions, _iconfiguration).ExecRenraviaAPI(SerializeApiDocument(apiDocument), connection, true);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Sends an object request (Type "O") with an action name and parameters through
        /// ExecRenraviaAPI.
        /// </summary>
        public XmlDocument ObjectProcess(string objectName, string action, ExecParams processParams, Connection connection = null)
        {
            try
            {
                using (APIDocument apiDocument = new APIDocument()
                {
                    RenraviaAPI = new List<RenraviaAPIElement>
                    {
                        new RenraviaAPIElement()
                        {
                            Order = 1,
                            Type = "O",
                            Action = action,
                            Name = objectName,
                            Parameters = processParams.Parameters
                        }
                    }
                })
                {
                    return new ApiProcess(_dbOptions, _iconfiguration).ExecRenraviaAPI(SerializeApiDocument(apiDocument), connection, false);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Calls a stored procedure directly. First it checks that API_EXEC holds the name with
        /// Activo = 1, then it derives the parameter list from the server, fills it from the
        /// caller's values, executes, and packs the output parameters and return status into an
        /// ApiResponse. Every attempt ends with REVERT and is retried on deadlock like the paged
        /// read.
        /// </summary>
        private XmlDocument ExecDirect(string processName, ExecParams processParams, Connection connection)
        {
            XmlDocument oApiResponse = new XmlDocument();
            int Status = -1;
            int retrys = _dbOptions != null ? _dbOptions.Value.NumeroReintentos : 1;
            int retryrate = _dbOptions != null ? _dbOptions.Value.TiempoReintentos : 0;
            try
            {
                using (SqlConnection conn = connection.GetConnection())
                {
                    // The state is cleared before the first command so that leftover messages from
                    // earlier use of this Connection do not fail the check.
                    connection.ResetConnectionInfo();
                    conn.Open();
                    while (retrys >= 0)
                    {
                        try
                        {
                            string strQuery = connection.SetSQLString("IF NOT EXISTS (SELECT 1 FROM API_EXEC WHERE ProcName = @ProcName AND Activo = 1) RAISERROR('Ejecución no permitida. El procedimiento no está en la tabla de procesos activos.',12,1)", false, true, true, false);
                            using (SqlCommand cmd = new SqlCommand(strQuery, conn))
                            {
                                cmd.CommandTimeout = 0;
                                // A null name is sent as DBNull, which matches no row, so the
                                // check raises.
                                cmd.Parameters.AddWithValue("@ProcName", processName ?? (object)DBNull.Value);
                                cmd.ExecuteScalar();
                                if (!string.IsNullOrEmpty(connection.sqlInfoMessage))
                                {
                                    throw new ProcException(connection.sqlInfoMessage, connection.sqlState);
                                }
                            }
                            connection.ResetConnectionInfo();
                            try
                            {
                                try
                                {
                                    using (SqlCommand cmd = new SqlCommand(strQuery, conn))
                                    {
                                        cmd.CommandTimeout = 0;
                                        cmd.CommandType = CommandType.StoredProcedure;
                                        cmd.CommandText = processName;
                                        // DeriveParameters asks the server for the procedure's
                                        // full signature, including @RETURN_VALUE, so values below
                                        // are only set on parameters the procedure really has.
                                        SqlCommandBuilder.DeriveParameters(cmd);
                                        foreach (ParameterElement pe in processParams.Parameters)
                                        {
                                            // Names are matched after adding "@"; caller entries
                                            // the procedure does not declare are ignored.
                                            if (cmd.Parameters.Contains($"@{pe.Name}"))
                                            {
                                                // For bit parameters, "true"/"false" parse directly
                                                // and integers map to non-zero = true, so "0" gives
                                                // false and "7" gives true. Any other text leaves
                                                // the value unset, and it later becomes NULL.
                                                if (cmd.Parameters[$"@{pe.Name}"].DbType == DbType.Boolean)
                                                {
                                                    if (Boolean.TryParse(pe.Parameter, out bool boolValue))
                                                    {
                                                        cmd.Parameters[$"@{pe.Name}"].Value = boolValue;
                                                    }
                                                    else if (Int32.TryParse(pe.Parameter, out Int32 numValue))
                                                    {
                                                        cmd.Parameters[$"@{pe.Name}"].Value = numValue != 0;
                                                    }
                                                }
                                                else
                                                {
                                                    // Doubled single quotes from callers are collapsed
                                                    // back to one, and null or empty text is sent as
                                                    // NULL.
                                                    cmd.Parameters[$"@{pe.Name}"].Value = !string.IsNullOrEmpty(pe.Parameter) ? pe.Parameter.Replace("''", "'") : (object)DBNull.Value;
                                                }
                                            }
                                        }
                                        // Every parameter still without a value, including ones
                                        // the caller did not pass and pure outputs, is explicitly
                                        // set to NULL.
                                        cmd.Parameters.Cast<SqlParameter>().Where(p => p.Value == null).ToList().ForEach(p => p.SqlValue = DBNull.Value);
                                        cmd.ExecuteNonQuery();
                                        if (connection.sqlState > 1 && !string.IsNullOrEmpty(connection.sqlInfoMessage))
                                        {
                                            throw new Exception(connection.sqlInfoMessage);
                                        }
                                        SqlParameter errorReturned = null;
                                        // The return status is read only when @RETURN_VALUE holds
                                        // a value; otherwise Status stays -1.
                                        if (cmd.Parameters.Contains("@RETURN_VALUE") && cmd.Parameters["@RETURN_VALUE"].Value != null)
                                        {
                                            Status = (Int32)cmd.Parameters["@RETURN_VALUE"].Value;
                                            if (Status == 0)
                                            {
                                                // With status 0, any info message raised during
                                                // execution fails the call.
                                                if (!string.IsNullOrEmpty(connection.sqlInfoMessage))
                                                {
                                                    throw new Exception(connection.sqlInfoMessage);
                                                }
                                                // Looks for the first XML output parameter whose
                                                // text, upper-cased, contains "<ESTADO>ERROR"; both
                                                // branches use the same search.
                                                errorReturned = cmd.Parameters.Cast<SqlParameter>().Where(p => p.DbType == DbType.Xml && (p.Direction == ParameterDirection.InputOutput || p.Direction == ParameterDirection.Output) && p.Value != null && p.Value.ToString().ToUpper().Contains("<ESTADO>ERROR")).FirstOrDefault();
                                            }
                                            else
                                            {
                                                errorReturned = cmd.Parameters.Cast<SqlParameter>().Where(p => p.DbType == DbType.Xml && (p.Direction == ParameterDirection.InputOutput || p.Direction == ParameterDirection.Output) && p.Value != null && p.Value.ToString().ToUpper().Contains("<ESTADO>ERROR")).FirstOrDefault();
                                            }
                                            if (errorReturned != null)
                                            {
                                                XmlDocument errorReturnedXmlDoc = new XmlDocument();
                                                errorReturnedXmlDoc.LoadXml(errorReturned.Value.ToString());
                                                XmlNodeList errorReturnedNode = errorReturnedXmlDoc.DocumentElement.GetElementsByTagName("Mensaje");
                                                if (errorReturnedNode.Count > 0)
                                                {
                                                    // The info message goes before the procedure's
                                                    // Mensaje, with a newline between them only when
                                                    // both are non-empty. For example, "Aviso" and
                                                    // "Falló" give "Aviso\nFalló", while an empty info
                                                    // message leaves "Falló".
                                                    var newMensaje = $"{(string.IsNullOrEmpty(connection.sqlInfoMessage) ? "" : connection.sqlInfoMessage)}{(string.IsNullOrEmpty(connection.sqlInfoMessage) ? "" : string.IsNullOrEmpty(errorReturnedNode[0].InnerText) ? "" : Environment.NewLine)}{(string.IsNullOrEmpty(errorReturnedNode[0].InnerText) ? "" : errorReturnedNode[0].InnerText)}";
                                                    errorReturnedNode[0].InnerText = newMensaje;
                                                    // The merged XML is written back into the parameter
                                                    // so that the output loop below picks it up.
                                                    cmd.Parameters[errorReturned.ParameterName].Value = errorReturnedXmlDoc.OuterXml;
                                                }
                                            }
                                        }
                                        string strOutput = "";
                                        int numOutput = 0;
                                        // Only Output and InputOutput parameters are collected, so
                                        // @RETURN_VALUE never appears here. DBNull values are not
                                        // null and produce an empty element.
                                        foreach (SqlParameter parameter in cmd.Parameters)
                                        {
                                            if ((parameter.Direction == ParameterDirection.Output || parameter.Direction == ParameterDirection.InputOutput) && parameter.Value != null)
                                            {
                                                // Each output becomes an element named without the
                                                // "@". XML values are inserted as they are; other
                                                // values are escaped with SecurityElement.Escape so
                                                // that characters like "<" stay text.
                                                strOutput = $"{strOutput}<{parameter.ParameterName.Replace("@", "")}>{(parameter.DbType == DbType.Xml ? parameter.Value.ToString() : SecurityElement.Escape(parameter.Value.ToString()))}</{parameter.ParameterName.Replace("@", "")}>";
                                                numOutput++;
                                            }
                                        }
                                        XmlDocument responseXML = new XmlDocument();
                                        if (!string.IsNullOrEmpty(strOutput))
                                        {
                                            // A single output is already one root, but several
                                            // need the oXML wrapper to make a valid document. For
                                            // example, @Id = 7 and @Res give
                                            // <oXML><Id>7</Id><Res>…</Res></oXML>.
                                            responseXML.LoadXml(numOutput > 1 ? $"<oXML>{strOutput}</oXML>" : strOutput);
                                        }
                                        using (ApiResponse oApiResponseRetorno = new ApiResponse()
                                        {
                                            RenraviaAPI = new List<APIResponseElement>
                                            {
                                                new APIResponseElement()
                                                {
                                                    Order = 1,
                                                    Name = processName,
                                                    Status = Status,
                                                    Data = new APIResponseElement.DataElement()
                                                    {
                                                        Row = responseXML
                                                    }
                                                }
                                            }
                                        })
                                        {
                                            oApiResponse.LoadXml(SerializeApiDocument(oApiResponseRetorno).InnerXml);
                                        }
                                    }
                                }
                                catch (ProcException ex)
                                {
                                    throw ex;
                                }
                                catch (Exception ex)
                                {
                                    throw new ProcException(string.IsNullOrEmpty(connection.sqlInfoMessage) ? ex.Message : connection.sqlInfoMessage, connection.sqlState);
                                }
                            }
                            finally
                            {
                                connection.ResetConnectionInfo();
                                using (SqlCommand cmdreverting = new SqlCommand("REVERT;", conn))
                                {
                                    cmdreverting.CommandTimeout = 0;
                                    cmdreverting.ExecuteScalar();
                                    if (!string.IsNullOrEmpty(connection.sqlInfoMessage))
                                    {
                                        throw new ProcException(connection.sqlInfoMessage, connection.sqlState);
                                    }
                                }
                            }
                            retrys = -1;
                        }
                        catch (Exception ex)
                        {
                            if (connection.IsDeadLockException(ex))
                            {
                                _logger.LogDebug("{Origen} {Intentos} {Parametros} {Error}", $"INTERBLOQUEO: ExecDirect {processName}", retrys, JsonConvert.SerializeObject(processParams), ex.Message);
                                retrys--;
                                connection.ResetConnectionInfo();
                                Thread.Sleep(retryrate);
                            }
                            else
                            {
                                _logger.LogError("{Origen} {Intentos} {Parametros} {Error}", $"ExecDirect {processName}", retrys, JsonConvert.SerializeObject(processParams), ex.Message);
                                retrys = -1;
                            }
                            if (retrys < 0)
                            {
                                throw;
                            }
                        }
                    }
                }
                return oApiResponse;
            }
            catch (ProcException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw new ProcException(ex.Message, connection.sqlState);
            }
        }
        private XmlDocument ExecRenraviaAPI(XmlDocument apiXML, Connection connection, bool sysProcess)
        {
            string strQueryOutput = "";
            XmlDocument oApiResponse = new XmlDocument();
            SqlConnection conn = null;
            int retrys = _dbOptions != null ? _dbOptions.Value.NumeroReintentos : 1;
            int retryrate = _dbOptions != null ? _dbOptions.Value.TiempoReintentos : 0;

            try
            {
                conn = connection.GetConnection();
                conn.Open();
                // The statement is built once and reused on every retry, and the last three
                // arguments depend on sysProcess.
                string strQuery = connection.SetSQLString("DECLARE @oXML XML; EXEC RenraviaAPI @iXML , @oXML OUTPUT; select @oXML;", true, true, !sysProcess, true);
                while (retrys >= 0)
                {
                    try
                    {
                        using (SqlCommand cmd = new SqlCommand(strQuery, conn))
                        {
                            cmd.CommandTimeout = 0;
                            cmd.Parameters.AddWithValue("@iXML", apiXML.OuterXml.Replace("''", "'")); //Comillas duplicadas por los llamantes, como en ExecDirect
                            var result = cmd.ExecuteScalar();
                            if (result != null)
                            {
                                // On a retry, LoadXml replaces whatever the document held from the
                                // previous attempt.
                                oApiResponse.LoadXml(result.ToString());
                                XmlNodeList oError = oApiResponse.DocumentElement.GetElementsByTagName("Estado");
                                // Only the first Estado element is checked, and the comparison
                                // ignores case.
                                if (oError.Count > 0 && oError[0].InnerText.ToUpper() == "ERROR")
                                {
                                    if (!string.IsNullOrEmpty(connection.sqlInfoMessage))
                                    {
                                        XmlNodeList oErrorMensaje = oApiResponse.DocumentElement.GetElementsByTagName("Mensaje");
                                        if (oErrorMensaje.Count > 0)
                                        {
                                            // The info message and the existing text are joined
                                            // with a newline.
                                            oErrorMensaje[0].InnerText = $"{connection.sqlInfoMessage}{Environment.NewLine}{oErrorMensaje[0].InnerText}";
                                        }
                                    }
                                }
                            }
                            if (strQueryOutput.ToUpper().Contains("<ESTADO>ERROR</ESTADO>") && strQueryOutput.ToUpper().Contains("<MENSAJE />") && !string.IsNullOrEmpty(connection.sqlInfoMessage))
                            {
                                strQueryOutput = strQueryOutput.Replace("<Mensaje />", $"<Mensaje>{connection.sqlInfoMessage}</Mensaje>");
                            }
                            // A reply whose first node is not the API element is treated as a
                            // failed call.
                            if (oApiResponse.FirstChild.Name != "API")
                            {
                                throw new Exception("Error en la llamada.");
                            }
                        }
                        retrys = -1;
                    }
                    catch (Exception ex)
                    {
                        if (connection.IsDeadLockException(ex))
                        {
                            _logger.LogDebug("{Origen} {Intentos} {Parametros} {Error}", "INTERBLOQUEO: ExecRenraviaAPI", retrys, JsonConvert.SerializeObject(apiXML), ex.Message);
                            retrys--;
                            connection.ResetConnectionInfo();
                            Thread.Sleep(retryrate);
                        }
                        else
                        {
                            _logger.LogError("{Origen} {Parametros} {Error}", "ExecRenraviaAPI", JsonConvert.SerializeObject(apiXML), ex.Message);
                            retrys = -1;
                        }
                        if (retrys < 0)
                        {
                            throw;
                        }
                    }
                }
                return oApiResponse;
            }
            catch (Exception ex)
            {
                // The rethrown message is the server's info message when there is one, otherwise
                // the exception's own message.
                throw new Exception(string.IsNullOrEmpty(connection.sqlInfoMessage) ? ex.Message : connection.sqlInfoMessage);
            }
            finally
            {
                if ((conn != null) && (conn.State == ConnectionState.Open))
                {
                    conn.Close();
                }
            }
        }
        /// <summary>
        /// Runs an optional follow-up named by the first APIExec element of a reply, using its
        /// Class and Proc child texts, and appends the result under that element. The document is
        /// changed in place.
        /// </summary>
        private void ExecInvoke(ref XmlDocument apiXML)
        {
            XmlNodeList oAPIExec = apiXML.DocumentElement.GetElementsByTagName("APIExec");
            if (oAPIExec.Count > 0)
            {
                string strClase = oAPIExec[0]["Class"].InnerText;
                string strProceso = oAPIExec[0]["Proc"].InnerText;
                if (!string.IsNullOrEmpty(strClase) && !string.IsNullOrEmpty(strProceso))
                {
                    try
                    {
                        // The class is looked up only in the ApiObjects namespace; Type.GetType
                        // without an assembly name searches the calling assembly and the core
                        // library.
                        System.Type oType = Type.GetType($"ApiObjects.{strClase}");
                        MethodInfo oMethod = oType.GetMethod(strProceso);
                        // The target class needs a public constructor that takes the options
                        // object, and the method must be public, take no parameters and return an
                        // XmlDocument.
                        object oInstance = Activator.CreateInstance(oType, _dbOptions);
                        XmlDocument oExecResponse = (XmlDocument)oMethod.Invoke(oInstance, null);
                        // The document's last child, normally its root element after any
                        // declaration, is imported so it can join this document.
                        XmlNode node = apiXML.ImportNode(oExecResponse.LastChild, true);
                        oAPIExec[0].AppendChild(node);
                    }
                    catch (Exception ex)
                    {
                        // Failures do not propagate: the APIExec contents are replaced with an
                        // Error element naming the procedure, and the caller still gets the reply.
                        oAPIExec[0].InnerXml = $"<Error>Fallo ejecutando {strProceso}: {ex.Message}</Error>";
                    }
                }
            }
        }
        /// <summary>
        /// Serializes any of the request or response classes with XmlSerializer for its runtime
        /// type, writing straight into a new XmlDocument.
        /// </summary>
        private XmlDocument SerializeApiDocument(object apiDocument)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace keeps the xsi and xsd namespace
                // declarations off the root.
                ns.Add("", "");

                XmlSerializer xmlSerializer = new XmlSerializer(apiDocument.GetType());
                using (var writer = doc.CreateNavigator().AppendChild())
                {
                    xmlSerializer.Serialize(writer, apiDocument, ns);
                }
                return doc;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Rejects any fragment that contains a listed term anywhere, as a case-insensitive
        /// substring. For example, "FechaUpdate" contains "update" and is refused. Null or empty
        /// input is accepted.
        /// </summary>
        private void CheckBlackList(string Value)
        {
            try
            {
                if (string.IsNullOrEmpty(Value))
                {
                    return;
                }
                IList<string> blackList = new List<string>() { "insert", "update", "delete", "drop", "create", "alter", "catch", "eval", "exec", "execute", "declare", "sp_execute", "sp_executesql", "merge", "xp_cmdshell", "shutdown", "set" };
                if (blackList.Any(termino => Value.IndexOf(termino, StringComparison.OrdinalIgnoreCase) > -1))
                {
                    throw new Exception($"Uso de término prohibido en {Value}");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
    }

    #region APIDocument
    /// <summary>
    /// The root element is API, and each RenraviaAPI entry is written as its own RenraviaAPI
    /// element with no wrapper.
    /// </summary>
    [XmlRoot(ElementName = "API")]
    public class APIDocument : IDisposable
    {
        [XmlElement]
        public List<RenraviaAPIElement> RenraviaAPI;

        #region Dispose Pattern
        private bool disposedValue;
        /// <summary>
        /// Disposing with disposing = true disposes every element in the list; there is no
        /// finalizer, so only explicit Dispose or using does this.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    foreach (RenraviaAPIElement oRenraviaAPIElement in RenraviaAPI)
                    {
                        oRenraviaAPIElement.Dispose();
                    }
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
    /// <summary>
    /// One request step: Order is written as an attribute, and the other fields as child elements.
    /// XmlSerializer leaves out fields that are null, so a "V" step has no Parameters and a "P"
    /// step no Statement.
    /// </summary>
    public class RenraviaAPIElement : IDisposable
    {
        [XmlAttribute]
        public int Order;
        [XmlElement]
        public string Type;
        [XmlElement]
        public string Name;
        [XmlElement]
        public string Action;
        /// <summary>
        /// Serialized as &lt;Parameters&gt;&lt;Parameter Name=".."
        /// Type=".."&gt;value&lt;/Parameter&gt;…&lt;/Parameters&gt;.
        /// </summary>
        [XmlArray("Parameters"), XmlArrayItem("Parameter")]
        public List<ParameterElement> Parameters;
        [XmlElement]
        public StatementElement Statement;

        #region Dispose Pattern
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Disposal only drops the parameter list reference.
                    Parameters = null;
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
    public class ParameterElement
    {
        [XmlText, JsonProperty(PropertyName = "#text")]
        public string Parameter;
        [XmlAttribute, JsonProperty(PropertyName = "@Name")]
        public string Name;
        [XmlAttribute, JsonProperty(PropertyName = "@Type")]
        public string Type;
    }
    /// <summary>
    /// The select list, source name and filter of a read request, filled in by the simple
    /// GetCollection.
    /// </summary>
    public class StatementElement
    {
        [XmlElement]
        public string Select;
        [XmlElement]
        public string From;
        [XmlElement]
        public string Where;
    }
    #endregion

    /// <summary>
    /// Select is optional and Where is marked required by data annotations.
    /// </summary>
    public class APIStatement
    {
        public string Select;
        [Required]
        public string Where;
    }
    /// <summary>
    /// Login input, with username and password marked required.
    /// </summary>
    public class TokenParams
    {
        [Required]
        public string username;
        [Required]
        public string password;
        public string ApplicationId;
        public string Equipo;
        public int IdDocSesion;
    }
    public class TokenComunicacionParams
    {
        [Required]
        public string APIPassword;
        [Required]
        public string APIURL;
        [Required]
        public string APIUser;
        [Required]
        public string CampoFiltro;
        [Required]
        public string ComunicacionSincrona;
        [Required]
        public string DB;
        [Required]
        public string Descrip;
        [Required]
        public string Icono;
        [Required]
        public string IdAplicacion;
        [Required]
        public string Servidor;
        [Required]
        public string ValorFiltro;
        [Required]
        public string bidireccional;
        public string Equipo;
    }
    public class TokenTPVParams
    {
        [Required]
        public string username;
        [Required]
        public string password;
        public string ApplicationId;
        public string Equipo;
        public int Caja;
    }
    public class TokenTPVToken
    {
        [Required]
        public string token;
    }
    public class TokenImacashParams
    {
        [Required]
        public string username;
        [Required]
        public string password;
        [Required]
        public string equipo;
    }
    public class ValidationParams
    {
        [Required]
        public string username;
        [Required]
        public string password;
    }
    /// <summary>
    /// Uses the same Parameters/Parameter XML shape as RenraviaAPIElement, so its list can be
    /// passed straight into a request step.
    /// </summary>
    public class ExecParams
    {
        [XmlArray("Parameters"), XmlArrayItem("Parameter")]
        public List<ParameterElement> Parameters;
    }
}
