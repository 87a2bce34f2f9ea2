/*
 * Runs SQL Server queries, commands and stored procedures, turns server messages into exceptions,
 * and retries attempts that hit a deadlock. Each constructor fixes one connection string, taken
 * from the options when they carry one and otherwise built from server, database, user and
 * password. GetConnection caches one SqlConnection whose InfoMessage handler gathers message text,
 * state and error number into public fields. GetDataSet, GetValue, ExecuteSql, ExecProc and
 * EjecutaStore open that connection, clear the gathered message, run the command, then read those
 * fields to decide whether to throw. IsDeadLockException reads the same fields to choose a retry,
 * and ExecProc and EjecutaStore surround their work with Contextualiza and Descontextualiza, which
 * impersonate a login and set CONTEXT_INFO when a DatabaseContext was supplied.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Security.Policy;
using CalneRel.Exceptions;

namespace ApiObjects
{
    /// <summary>
    /// One instance holds one cached SqlConnection and one set of message fields filled by its
    /// event handler, so the run methods below reset those fields before executing and read them
    /// right after.
    /// </summary>
    public class Connection
    {
        /// <summary>
        /// Text gathered by Connection_InfoMessage from every unfiltered server message since the
        /// last reset, lines joined by Environment.NewLine; the run methods throw it as the
        /// exception message.
        /// </summary>
        public string sqlInfoMessage;
        /// <summary>
        /// Holds the State of the last SqlError seen by the handler; the checks below treat any
        /// value above 1 as a failure, and ResetConnectionInfo puts it back to 1.
        /// </summary>
        public int sqlState = 1; // 1: Advertencia, 2: Error, 3: Grave
        /// <summary>
        /// Number of the last SqlError seen by the handler, read by IsDeadLockException to spot
        /// 1205 and 50000.
        /// </summary>
        public int sqlErrNumber = 0; // https://learn.microsoft.com/en-us/sql/relational-databases/errors-events/database-engine-events-and-errors?view=sql-server-ver16


        /// <summary>
        /// Set only by the constructor that takes a DatabaseContext; while it is null,
        /// Contextualiza and Descontextualiza do nothing.
        /// </summary>
        private DatabaseContext _dbContext;

        /// <summary>
        /// Source of the retry count and wait; it stays null with the DatabaseOptions constructor,
        /// and the run methods then fall back to one retry and no wait.
        /// </summary>
        private IOptions<DatabaseOptions> _dbOptions;
        private readonly ILogger<Connection> _logger;

        #region SQL Connetion String Data

        protected string Server { get; set; }
        protected string Database { get; set; }
        protected string UserName { get; set; }
        protected string Password { get; set; }
        protected string ApplicationId { get; set; }

        /// <summary>
        /// Final connection string used by the parameterless GetConnection; each constructor sets
        /// it once.
        /// </summary>
        protected string ConnectionString { get; set; }
        /// <summary>
        /// Cached connection shared by every method on this instance; the using blocks below
        /// dispose it after each call, and GetConnection then builds a new one.
        /// </summary>
        protected SqlConnection Conn { get; set; }
        protected string ContextUser { get; set; }
        /// <summary>
        /// Session id that SetSQLString checks and writes into CONTEXT_INFO; only the first
        /// constructor sets it, so elsewhere it stays 0 and that check is skipped.
        /// </summary>
        protected int IdDocSesion { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// A non-empty ConnectionString in the options wins; otherwise SqlConnectionStringBuilder
        /// composes one whose Application Name joins the application id and context user with a
        /// dash, so "app" and "usr" give "app-usr".
        /// </summary>
        public Connection(string contextUser, string applicationID, int idDocSesion, IOptions<DatabaseOptions> dbOptions)
        {
            _dbOptions = dbOptions;
            _logger = RenraviaServiceLocator.Current.GetService<ILogger<Connection>>();
            ContextUser = contextUser;
            IdDocSesion = idDocSesion;
            ApplicationId = applicationID;
            Server = dbOptions.Value.Server;
            Database = dbOptions.Value.Database;
            UserName = dbOptions.Value.User;
            Password = dbOptions.Value.Password;
            ConnectionString = string.IsNullOrEmpty(dbOptions.Value.ConnectionString) ? new SqlConnectionStringBuilder { DataSource = Server, InitialCatalog = Database, UserID = UserName, Password = Password, ApplicationName = ApplicationId + "-" + contextUser }.ConnectionString : dbOptions.Value.ConnectionString;
        }

        /// <summary>
        /// Without a context user the built string names the application by its id alone, and
        /// ContextUser stays null, so SetSQLString adds no EXECUTE AS.
        /// </summary>
        public Connection(string applicationID, IOptions<DatabaseOptions> dbOptions)
        {
            _dbOptions = dbOptions;
            _logger = RenraviaServiceLocator.Current.GetService<ILogger<Connection>>();
            ApplicationId = applicationID;
            Server = dbOptions.Value.Server;
            Database = dbOptions.Value.Database;
            UserName = dbOptions.Value.User;
            Password = dbOptions.Value.Password;
            ConnectionString = string.IsNullOrEmpty(dbOptions.Value.ConnectionString) ? String.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};Application Name={4};", Server, Database, UserName, Password, ApplicationId) : dbOptions.Value.ConnectionString;
        }

        /// <summary>
        /// Same as the first constructor but without a session id, so IdDocSesion stays 0.
        /// </summary>
        public Connection(string contextUser, string applicationID, IOptions<DatabaseOptions> dbOptions)
        {
            _dbOptions = dbOptions;
            _logger = RenraviaServiceLocator.Current.GetService<ILogger<Connection>>();
            ContextUser = contextUser;
            ApplicationId = applicationID;
            Server = dbOptions.Value.Server;
            Database = dbOptions.Value.Database;
            UserName = dbOptions.Value.User;
            Password = dbOptions.Value.Password;
            ConnectionString = string.IsNullOrEmpty(dbOptions.Value.ConnectionString) ? new SqlConnectionStringBuilder { DataSource = Server, InitialCatalog = Database, UserID = UserName, Password = Password, ApplicationName = ApplicationId + "-" + contextUser }.ConnectionString : dbOptions.Value.ConnectionString;
        }

        /// <summary>
        /// The built string has no Application Name, and ContextUser, ApplicationId and IdDocSesion
        /// stay unset.
        /// </summary>
        public Connection(IOptions<DatabaseOptions> dbOptions)
        {
            _dbOptions = dbOptions;
            _logger = RenraviaServiceLocator.Current.GetService<ILogger<Connection>>();
            Server = dbOptions.Value.Server;
            Database = dbOptions.Value.Database;
            UserName = dbOptions.Value.User;
            Password = dbOptions.Value.Password;
            ConnectionString = string.IsNullOrEmpty(dbOptions.Value.ConnectionString) ? String.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}", Server, Database, UserName, Password) : dbOptions.Value.ConnectionString;
        }

        /// <summary>
        /// Takes plain options rather than IOptions, so _dbOptions stays null and the run methods
        /// use their default retry values.
        /// </summary>
        public Connection(DatabaseOptions dbOptions)
        {
            // Falls back to NullLogger when the service locator or the logger is missing, so log
            // calls then do nothing.
            _logger = RenraviaServiceLocator.Current?.GetService<ILogger<Connection>>() ?? NullLogger<Connection>.Instance;
            Server = dbOptions.Server;
            Database = dbOptions.Database;
            UserName = dbOptions.User;
            Password = dbOptions.Password;
            ConnectionString = string.IsNullOrEmpty(dbOptions.ConnectionString) ? String.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}", Server, Database, UserName, Password) : dbOptions.ConnectionString;
        }

        /// <summary>
        /// The only constructor that stores a DatabaseContext, which makes ExecProc and
        /// EjecutaStore impersonate its user and put its session id in CONTEXT_INFO.
        /// </summary>
        public Connection(IOptions<DatabaseOptions> dbOptions, DatabaseContext dbContext)
        {
            _dbOptions = dbOptions;
            _logger = RenraviaServiceLocator.Current.GetService<ILogger<Connection>>();
            _dbContext = dbContext;

            Server = dbOptions.Value.Server;
            Database = dbOptions.Value.Database;
            UserName = dbOptions.Value.User;
            Password = dbOptions.Value.Password;
            ConnectionString = string.IsNullOrEmpty(dbOptions.Value.ConnectionString) ? String.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3}", Server, Database, UserName, Password) : dbOptions.Value.ConnectionString;
        }

        #endregion

        /// <summary>
        /// Called before each run and after each deadlock so that messages from an earlier attempt
        /// cannot make the next one fail or be taken for a deadlock.
        /// </summary>
        public void ResetConnectionInfo()
        {
            sqlInfoMessage = "";
            sqlState = 1;
            sqlErrNumber = 0;
        }

        #region Public Methods

        /// <summary>
        /// Reuses the cached connection unless there is none or its connection string is empty,
        /// which is what a disposed SqlConnection reports; since callers wrap the result in using,
        /// a fresh object is built after each disposal.
        /// </summary>
        public SqlConnection GetConnection()
        {
            ///<summary>Método que devuelve una conexión a la base de datos</summary>                  
            ///<returns>
            ///     Un objeto de tipo SqlConnection que representa una conexión con la base de datos
            ///</returns>

            if (Conn == null || string.IsNullOrEmpty(Conn.ConnectionString))
            {
                // Message fields that the run methods check are filled only through this handler,
                // so every new connection is wired to it.
                Conn = new SqlConnection(ConnectionString);
                Conn.InfoMessage += Connection_InfoMessage;
                // With this flag SqlClient raises errors of severity 16 or below as InfoMessage
                // events instead of throwing SqlException, which is why the run methods inspect
                // sqlState and sqlInfoMessage after executing and throw themselves.
                Conn.FireInfoMessageEventOnUserErrors = true;
            }

            return Conn;
        }

        /// <summary>
        /// Replaces the cached connection with one for the given credentials, built from Server and
        /// Database even when the options supplied a full connection string; later parameterless
        /// GetConnection calls return it until it is disposed.
        /// </summary>
        public SqlConnection GetConnection(string userName, string password)
        {
            ///<summary>Método que devuelve una conexión a la base de datos con el usuario y password indicados</summary>                  
            ///<returns>
            ///     Un objeto de tipo SqlConnection que representa una conexión con la base de datos
            ///</returns>

            if (Conn != null)
            {
                Conn = null;
            }

            string cs = new SqlConnectionStringBuilder { DataSource = Server, InitialCatalog = Database, UserID = userName, Password = password, ApplicationName = ApplicationId + "-" + userName }.ConnectionString;

            Conn = new SqlConnection(cs);
            Conn.InfoMessage += Connection_InfoMessage;
            Conn.FireInfoMessageEventOnUserErrors = true;

            return Conn;
        }
        /// <summary>
        /// Fills a DataSet from a query or procedure, retrying the whole command on deadlock; any
        /// failure reaches the caller as a plain Exception whose message follows a fixed Spanish
        /// prefix.
        /// </summary>
        public DataSet GetDataSet(string sqlObject, CommandType commandType, string tableName, string dataSetName, procParams parametros = null)
        {
            ///<summary>Método que devuelve un objeto DataSet con la información solicitada</summary>
            ///<param name="sqlObject">Comando, procedimiento almacenado u objeto del que se quiera obtener información.</param>
            ///<param name="commandType">Tipo de objeto sqlObject que se quiere ejecutar, para obtener la información</param>
            ///<param name="tableName">Nombre de la primera tabla en el dataSet</param>
            ///<returns>
            ///     Un objeto de tipo DataSet con la información solicitada
            ///</returns>


            DataSet ds = null;
            SqlDataAdapter da = null;
            // With N retries configured the loop below makes at most N + 1 attempts: for N = 2 the
            // counter goes 2, 1, 0, and a third deadlock takes it to -1 and rethrows.
            int numeroReintentos = (_dbOptions != null) ? _dbOptions.Value.NumeroReintentos : 1;
            int tiempoReintentos = (_dbOptions != null) ? _dbOptions.Value.TiempoReintentos : 0;


            try
            {
                // Opened once before the loop, so every retry reuses the same open connection; it
                // is disposed when the method leaves.
                using (SqlConnection sqlConn = GetConnection())
                {
                    ResetConnectionInfo();
                    sqlConn.Open();

                    while (numeroReintentos >= 0)
                    {
                        try
                        {
                            using (SqlCommand cmdSelect = new SqlCommand(sqlObject, sqlConn))
                            {
                                // A timeout of 0 lets the command wait without limit.
                                cmdSelect.CommandTimeout = 0;
                                cmdSelect.CommandType = commandType;
                                cmdSelect.CommandText = sqlObject;

                                if (commandType == CommandType.StoredProcedure && parametros != null)
                                {
                                    // DeriveParameters asks the server for the procedure's
                                    // parameter list and needs the connection open; only derived
                                    // names equal to "@" plus Nombre get a value, and entries in
                                    // parametros with no such parameter are ignored.
                                    SqlCommandBuilder.DeriveParameters(cmdSelect);
                                    foreach (procParam parametro in parametros)
                                    {
                                        if (cmdSelect.Parameters.Contains("@" + parametro.Nombre))
                                        {
                                            // A null Valor is sent as DBNull so the server
                                            // receives SQL NULL.
                                            cmdSelect.Parameters["@" + parametro.Nombre].Value = (parametro.Valor == null) ? DBNull.Value : parametro.Valor;
                                        }
                                    }
                                }

                                da = new SqlDataAdapter(cmdSelect);
                                // With no table name Fill uses the default names Table, Table1 and
                                // so on; with one, the first result set takes that name and later
                                // ones get it with 1, 2 appended.
                                ds = string.IsNullOrEmpty(dataSetName) ? new DataSet() : new DataSet(dataSetName);
                                
                                if (string.IsNullOrEmpty(tableName))
                                {
                                    da.Fill(ds);
                                }
                                else
                                {
                                    da.Fill(ds, tableName);
                                }

                                // Server errors arrived as info messages rather than exceptions,
                                // so a state above 1 with collected text becomes an exception
                                // here, which the catch below then tests for deadlock.
                                if (sqlState > 1 && !String.IsNullOrEmpty(sqlInfoMessage))
                                {
                                    throw new Exception(sqlInfoMessage);
                                }
                            }

                            // Success sets the counter to -1, ending the loop.
                            numeroReintentos = -1;
                        }
                        catch (Exception ex)
                        {
                            // A deadlock is logged at debug level, spends one retry, clears the
                            // message fields and waits TiempoReintentos milliseconds before
                            // looping; any other error ends the loop at once.
                            if (IsDeadLockException(ex))
                            {
                                _logger.LogDebug("{Origen} {Intentos} {Error}", "INTERBLOQUEO: GetDataSet " + sqlObject, numeroReintentos, ex.Message);
                                numeroReintentos--;
                                ResetConnectionInfo();
                                System.Threading.Thread.Sleep(tiempoReintentos);
                            }
                            else
                            {
                                _logger.LogError("{Origen} {Error}", "GetDataSet " + sqlObject, ex.Message);
                                numeroReintentos = -1;
                            }

                            // Rethrows once the retries are spent or the error was not a deadlock;
                            // the outer catch then adds the prefix.
                            if (numeroReintentos < 0)
                            {
                                throw;
                            }
                        }
                    }
                }

                // Holds the result of the last, successful attempt.
                return ds;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("No ha sido posible obtener los datos. {0}", ex.Message));
            }

            finally
            {
                if (da != null)
                {
                    da.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs one command and returns the first column of the first row, with no retry; it clears
        /// only sqlInfoMessage, not sqlState or sqlErrNumber.
        /// </summary>
        public object GetValue(string sqlCommand)
        {
            SqlConnection sqlConn = GetConnection();
            sqlInfoMessage = "";

            try
            {
                using (sqlConn)
                {
                    sqlConn.Open();

                    using (SqlCommand cmd = new SqlCommand(sqlCommand, sqlConn))
                    {
                        cmd.CommandTimeout = 0;
                        object result = cmd.ExecuteScalar();
                        // Same failure test as GetDataSet: an error state with collected text
                        // becomes an exception.
                        if (sqlState > 1 && !String.IsNullOrEmpty(sqlInfoMessage))
                        {
                            throw new Exception(sqlInfoMessage);
                        }
                        return result;
                    }
                }

            }
            catch (Exception ex)
            {
                // Prefers the collected server text over the exception message, so the caller sees
                // the SQL message without any prefix.
                throw new Exception(string.IsNullOrEmpty(sqlInfoMessage) ? ex.Message : sqlInfoMessage);
            }
        }

        /// <summary>
        /// Runs a non-query command and returns ExecuteNonQuery's affected-row count, retrying on
        /// deadlock like GetDataSet but opening the connection anew on each attempt.
        /// </summary>
        public int ExecuteSql(string sqlCommand)
        {
            SqlConnection sqlConn = GetConnection();
            sqlInfoMessage = "";
            int numRegs = 0;
            int numeroReintentos = (_dbOptions != null) ? _dbOptions.Value.NumeroReintentos : 1;
            int tiempoReintentos = (_dbOptions != null) ? _dbOptions.Value.TiempoReintentos : 0;

            try
            {
                while (numeroReintentos >= 0)
                {
                    try
                    {
                        // GetConnection is called on every attempt because this using block
                        // disposes the connection, and a disposed one makes GetConnection build a
                        // new object.
                        using (sqlConn = GetConnection())
                        {
                            sqlConn.Open();

                            using (SqlCommand cmd = new SqlCommand(sqlCommand, sqlConn))
                            {
                                cmd.CommandTimeout = 0;
                                numRegs = cmd.ExecuteNonQuery();

                                if (sqlState > 1 && !String.IsNullOrEmpty(sqlInfoMessage))
                                {
                                    throw new Exception(sqlInfoMessage);
                                }
                            }
                        }

                        numeroReintentos = -1;
                    }
                    catch (Exception ex)
                    {
                        if (IsDeadLockException(ex))
                        {
                            _logger.LogDebug("{Origen} {Intentos} {Parametros} {Error}", "INTERBLOQUEO: ExecuteSql", numeroReintentos, sqlCommand, ex.Message);
                            numeroReintentos--;
                            ResetConnectionInfo();
                            System.Threading.Thread.Sleep(tiempoReintentos);
                        }
                        else
                        {
                            _logger.LogError("{Origen} {Parametros} {Error}", "ExecuteSql", sqlCommand, ex.Message);
                            numeroReintentos = -1;
                        }

                        if (numeroReintentos < 0)
                        {
                            throw;
                        }
                    }

                }

                // Count from the last, successful attempt.
                return numRegs;

            }
            catch (Exception ex)
            {
                throw new Exception(string.IsNullOrEmpty(sqlInfoMessage) ? ex.Message : sqlInfoMessage);
            }
        }

        public XmlDocument ExecProc(string processName, XmlDocument iXML = null)
        {
            XmlDocument oXML = new XmlDocument();
            int numeroReintentos = (_dbOptions != null) ? _dbOptions.Value.NumeroReintentos : 1;
            int tiempoReintentos = (_dbOptions != null) ? _dbOptions.Value.TiempoReintentos : 0;
            try
            {

                using (SqlConnection sqlConn = GetConnection())
                {
                    // Cleared before opening so that Contextualiza, which fails on any collected
                    // message, sees only its own output.
                    ResetConnectionInfo();
                    sqlConn.Open();
                    try
                    {
                        // Runs once, before the retry loop, so every retry executes under the same
                        // impersonation and CONTEXT_INFO on this connection.
                        Contextualiza(sqlConn);

                        while (numeroReintentos >= 0)
                        {
                            try
                            {
                                using (SqlCommand cmd = new SqlCommand(processName, sqlConn))
                                {
                                    cmd.CommandTimeout = 0;
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.CommandText = processName;
                                    // Only these two parameters are added, without
                                    // DeriveParameters, so the procedure is always called with
                                    // exactly @iXML and @oXML.
                                    cmd.Parameters.Add("@iXML", SqlDbType.Xml);
                                    // A null input document is passed as SQL NULL; otherwise its
                                    // InnerXml text is sent.
                                    cmd.Parameters["@iXML"].Value = (iXML != null) ? iXML.InnerXml : DBNull.Value;
                                    cmd.Parameters.Add("@oXML", SqlDbType.Xml);
                                    cmd.Parameters["@oXML"].Value = DBNull.Value;
                                    // InputOutput with a NULL starting value lets the procedure
                                    // write its result into @oXML.
                                    cmd.Parameters["@oXML"].Direction = ParameterDirection.InputOutput;

                                    cmd.ExecuteNonQuery();

                                    // No @RETURN_VALUE parameter is added in this method, so this
                                    // test is false and the else branch applies: any collected
                                    // message, whatever its state, makes the call fail.
                                    if (cmd.Parameters.Contains("@RETURN_VALUE") && cmd.Parameters["@RETURN_VALUE"].Value != null)
                                    {
                                        int returnvalue = (int)cmd.Parameters["@RETURN_VALUE"].Value;
                                        if (returnvalue == 0)
                                        {
                                            if (!string.IsNullOrEmpty(sqlInfoMessage))
                                            {
                                                throw new Exception(sqlInfoMessage);
                                            }
                                        }
                                    }
                                    else if (!string.IsNullOrEmpty(sqlInfoMessage))
                                    {
                                        throw new Exception(sqlInfoMessage);
                                    }


                                    // Concatenates the text of every output parameter, which here
                                    // is only @oXML; a NULL output comes back as DBNull whose text
                                    // is empty, so the returned document then stays empty.
                                    string result = "";
                                    foreach (SqlParameter cmdParametro in cmd.Parameters)
                                    {
                                        if (cmdParametro.Direction == ParameterDirection.Output || cmdParametro.Direction == ParameterDirection.InputOutput)
                                        {
                                            if (cmdParametro.Value != null)
                                            {
                                                result += cmdParametro.Value.ToString();
                                            }
                                        }
                                    }

                                    // LoadXml throws on malformed text, which reaches the catch
                                    // below as a non-deadlock error.
                                    if (!string.IsNullOrEmpty(result))
                                    {
                                        oXML.LoadXml(result);
                                    }
                                }

                                numeroReintentos = -1;
                            }
                            catch (Exception ex)
                            {
                                if (IsDeadLockException(ex))
                                {
                                    _logger.LogDebug("{Origen} {Intentos} {Parametros} {Error}", "INTERBLOQUEO: ExecProc " + processName, numeroReintentos, JsonConvert.SerializeObject(iXML), ex.Message);
                                    numeroReintentos--;
                                    ResetConnectionInfo();
                                    System.Threading.Thread.Sleep(tiempoReintentos);
                                }
                                else
                                {
                                    _logger.LogError("{Origen} {Parametros} {Error}", "ExecProc " + processName, JsonConvert.SerializeObject(iXML), ex.Message);
                                    numeroReintentos = -1;
                                }

                                if (numeroReintentos < 0)
                                {
                                    throw;
                                }
                            }
                 
                        }

          
                    }
                    catch (ProcException ex)
                    {
                        // A ProcException, such as the one Contextualiza raises, passes through
                        // unchanged; any other failure is rewrapped below.
                        throw ex;
                    }
                    catch (Exception ex)
                    {
                        // Carries the collected server text when there is any, otherwise the
                        // exception message, together with sqlState.
                        throw new ProcException(string.IsNullOrEmpty(sqlInfoMessage) ? ex.Message : sqlInfoMessage, sqlState);
                    }
                    finally
                    {
                        // Reset comes first so that Descontextualiza's own message test reflects
                        // only its REVERT; this runs even after a failure so the impersonation is
                        // undone before the connection is disposed.
                        ResetConnectionInfo();
                        Descontextualiza(sqlConn);
                    }

                }

                return oXML;
            }
            catch (Exception ex)
            {
                // Every failure, ProcException included, leaves as a plain Exception carrying the
                // inner message after a fixed prefix.
                throw new Exception(string.Format("Error obteniendo los datos: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Runs a stored procedure with named parameters and copies output values back into the
        /// matching procParam objects of parametros; impersonation, retries and error wrapping
        /// follow ExecProc.
        /// </summary>
        public void EjecutaStore(string processName, ref procParams parametros)
        {
            int result = -1;
            int numeroReintentos = (_dbOptions != null) ? _dbOptions.Value.NumeroReintentos : 1;
            int tiempoReintentos = (_dbOptions != null) ? _dbOptions.Value.TiempoReintentos : 0;

            try
            {
                using (SqlConnection sqlConn = GetConnection())
                {

                    ResetConnectionInfo();
                    sqlConn.Open();
                    try
                    {
                        Contextualiza(sqlConn);

                        while (numeroReintentos >= 0)
                        {
                            try
                            {
                                using (SqlCommand cmd = new SqlCommand(processName, sqlConn))
                                {
                                    cmd.CommandTimeout = 0;
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.CommandText = processName;
                                    // DeriveParameters also adds @RETURN_VALUE for a stored
                                    // procedure, which the test below reads.
                                    SqlCommandBuilder.DeriveParameters(cmd);
                                    foreach (procParam parametro in parametros)
                                    {
                                        if (cmd.Parameters.Contains("@" + parametro.Nombre))
                                        {
                                            cmd.Parameters["@" + parametro.Nombre].Value = (parametro.Valor == null) ? DBNull.Value : parametro.Valor;
                                        }
                                    }

                                    cmd.ExecuteNonQuery();
                                    // When the procedure returns 0, any collected message fails
                                    // the call; when it returns anything else, collected messages
                                    // are not checked, so a return of 1 with an error text still
                                    // succeeds; with no return value any collected message fails
                                    // the call.
                                    if (cmd.Parameters.Contains("@RETURN_VALUE") && cmd.Parameters["@RETURN_VALUE"].Value != null)
                                    {
                                        // The cast relies on the return value being an int, as SQL
                                        // Server procedure return codes are.
                                        result = (int)cmd.Parameters["@RETURN_VALUE"].Value;
                                        if (result == 0)
                                        {
                                            if (!string.IsNullOrEmpty(sqlInfoMessage))
                                            {
                                                throw new Exception(sqlInfoMessage);
                                            }
                                        }
                                    }
                                    else if (!string.IsNullOrEmpty(sqlInfoMessage))
                                    {
                                        throw new Exception(sqlInfoMessage);
                                    }

                                    foreach (SqlParameter cmdParametro in cmd.Parameters)
                                    {
                                        if (cmdParametro.Direction == ParameterDirection.Output || cmdParametro.Direction == ParameterDirection.InputOutput)
                                        {
                                            if (cmdParametro.Value != null)
                                            {
                                                // Matches by exact, case-sensitive comparison of "@"
                                                // plus Nombre with the server's parameter name;
                                                // outputs with no match are dropped, and DBNull
                                                // outputs are written back as DBNull since only a C#
                                                // null is skipped.
                                                procParam salida = parametros.parametros.Where(p => "@" + p.Nombre.ToString() == cmdParametro.ParameterName).FirstOrDefault();
                                                if (salida != null)
                                                {
                                                    salida.Valor = cmdParametro.Value;
                                                }
                                            }
                                            
                                        }
                                    }
                                }

                                numeroReintentos = - 1;
                            }
                            catch (Exception ex)
                            {
                                if (IsDeadLockException(ex))
                                {
                                    _logger.LogDebug("{Origen} {Intentos} {Parametros} {Error}", "INTERBLOQUEO: EjecutaStore: " + processName, numeroReintentos, JsonConvert.SerializeObject(parametros), ex.Message);
                                    numeroReintentos--;
                                    ResetConnectionInfo();
                                    System.Threading.Thread.Sleep(tiempoReintentos);
                                }
                                else
                                {
                                    _logger.LogError("{Origen} {Parametros} {Error}", "EjecutaStore: " + processName, JsonConvert.SerializeObject(parametros), ex.Message);
                                    numeroReintentos = -1;
                                }

                                if (numeroReintentos < 0)
                                {
                                    throw;
                                }
                            }
                        }

                            
                    }
                    catch (ProcException ex)
                    {
                        throw ex;
                    }
                    catch (Exception ex)
                    {
                        throw new ProcException(string.IsNullOrEmpty(sqlInfoMessage) ? ex.Message : sqlInfoMessage, sqlState);
                    }
                    finally
                    {
                        ResetConnectionInfo();
                        Descontextualiza(sqlConn);
                    }

                }

            }
            catch (Exception ex)
            {
                // As in ExecProc, every failure becomes a plain Exception with a fixed prefix, so
                // a ProcException's state does not reach the caller.
                throw new Exception(string.Format("Error EjecutaStore: {0}", ex.Message));
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds a T-SQL batch that wraps sqlStatement in TRY/CATCH and optionally sets session
        /// options, impersonates ContextUser and checks the session row; it only returns the text
        /// and runs nothing. For example SetSQLString("SELECT 1", false) gives BEGIN TRY SELECT 1
        /// END TRY followed by the CATCH block.
        /// </summary>
        public string SetSQLString(string sqlStatement, bool setSQLParams = true, bool setSesion = false, bool setUser = false, bool setRevert = true)
        {
            //Utilito para preparar el sql dinámico que se va a ejecutar
            //Esta separando por si fuera necesario extraer el sql estatico y no el dinámico.
            string sqlString = "BEGIN TRY ";
            if (setSQLParams)
            {
                // These SET options apply to the rest of the batch, changing NULL comparison,
                // padding, warnings, concatenation with NULL and the session language.
                sqlString += "SET ANSI_NULLS OFF; SET ANSI_PADDING OFF; SET ANSI_WARNINGS OFF; SET CONCAT_NULL_YIELDS_NULL OFF; SET LANGUAGE 'ESPAÑOL'; ";
            }
            if (setUser && !string.IsNullOrEmpty(ContextUser))
            {
                // Impersonation is added only while the session is not already impersonating, that
                // is while the original login equals the current one; single quotes in the user
                // name are doubled, so ab'c becomes ab''c.
                sqlString += @"IF ORIGINAL_LOGIN() = SUSER_SNAME() EXECUTE AS LOGIN = '" + ContextUser.Replace("'", "''") + @"';";
            }
            if (setSesion && IdDocSesion != 0)
            {
                // With a session id the statement runs only if an Ahora_Sesion row with that Iddoc
                // exists, after storing the id in CONTEXT_INFO; otherwise RAISERROR with severity
                // 12 inside TRY jumps to the CATCH block. For id 42 the text holds WHERE Iddoc =
                // 42 and SET CONTEXT_INFO 42.
                sqlString += @"IF NOT EXISTS(SELECT 1 FROM Ahora_Sesion WHERE Iddoc = " + IdDocSesion.ToString() + ") RAISERROR('Los datos de sesión son incorrectos. Vuelva a loguearse', 12, 10) ELSE BEGIN SET CONTEXT_INFO " + IdDocSesion.ToString() + ";" + sqlStatement + " END;";
            }
            else
            {
                sqlString += sqlStatement;
            }
            // REVERT is appended only when EXECUTE AS was; the single & evaluates both booleans
            // but gives the same result as &&.
            if (setUser & setRevert && !string.IsNullOrEmpty(ContextUser))
            {
                sqlString += @"REVERT;";
            }

            // The CATCH block reverts any impersonation and re-raises the message with severity 12
            // and the original state, so it arrives through Connection_InfoMessage with number
            // 50000 and sqlState set to that state.
            sqlString += @" END TRY 
                            BEGIN CATCH 
                                REVERT; 
                                DECLARE @CatchError NVARCHAR(MAX) 
                                DECLARE @err_state INT = ERROR_STATE()
                                SET @CatchError = ERROR_MESSAGE() 
                                RAISERROR(@CatchError, 12, @err_state) 
                            END CATCH";
            return sqlString;

        }
        /// <summary>
        /// Decides from the fields set by Connection_InfoMessage and from ex.Message: true for
        /// error number 1205, for a user-raised error 50000 whose text starts with [SQL1205]:, and
        /// for any message starting with that tag or with the Spanish deadlock text. The fields
        /// hold the last message of the call, which is why the run methods reset them between
        /// attempts.
        /// </summary>
        public bool IsDeadLockException(Exception ex)
        {
            //Comprobar si es un interbloqueo: https://learn.microsoft.com/en-us/sql/relational-databases/errors-events/database-engine-events-and-errors?view=sql-server-ver16
            ///<summary>Comprobar error 1205 -> Lanzado por la base de datos</summary>                  
            if (sqlErrNumber == 1205)
            {
                return true;
            }
            ///<summary>Comprobar el código 50000 - error definido por el usuario.</summary>                  
            if (sqlErrNumber == 50000 && ex.Message.StartsWith("[SQL1205]:", StringComparison.OrdinalIgnoreCase))
            {
                return true ;
            }

            ///<summary>Comprobar mensaje Sql aunque no se controlé el numero de error</summary>                  
            ///<remarks>La transacción (id. de proceso 181) dio error en el recurso... Ajuste el código de la aplicación</remarks>
            ///<remarks>[SQL1205]: </remarks>
            if (ex.Message.StartsWith("[SQL1205]:", StringComparison.OrdinalIgnoreCase) || ex.Message.StartsWith("La transacción (id.", StringComparison.OrdinalIgnoreCase)) 
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Skipped when there is no DatabaseContext or it has neither a user nor a session;
        /// otherwise one batch impersonates the user, if any, and stores the session id, so user ab
        /// and id 7 give the EXECUTE AS line followed by SET CONTEXT_INFO 7;.
        /// </summary>
        private void Contextualiza(SqlConnection sqlConn)
        {

            //Me aseguro de devolver la misma conexion que me han dado
            //Contextualizar la conexión para que directamente ejecute con el login/user del web.config
            //Esto es necesario para poder modificar el contexto_info sin llegar a hacer un revert del login/user original
            //Se controla que si no es el caso no se ejecute

            try
            {
                if (_dbContext == null)
                {
                    return;
                }

                if (string.IsNullOrEmpty(_dbContext.UsuarioContexto) && _dbContext.IdDocSesion == 0)
                {
                    return;
                }

                string sqlStatement = !string.IsNullOrEmpty(_dbContext.UsuarioContexto) ? @"IF ORIGINAL_LOGIN() = SUSER_SNAME() EXECUTE AS LOGIN = '" + _dbContext.UsuarioContexto.Replace("'", "''") + @"';" + Environment.NewLine : "";

                sqlStatement += _dbContext.IdDocSesion != 0 ? $@"SET CONTEXT_INFO {_dbContext.IdDocSesion};{Environment.NewLine}" : "";

                using (SqlCommand cmdSelect = new SqlCommand(sqlStatement, sqlConn))
                {
                    cmdSelect.CommandTimeout = 0;
                    // Any collected message, whatever its state, counts as failure and is raised
                    // as ProcException, which the inner catch of ExecProc and EjecutaStore lets
                    // through.
                    cmdSelect.ExecuteScalar();
                    if (!string.IsNullOrEmpty(sqlInfoMessage))
                    {
                        throw new ProcException(sqlInfoMessage, sqlState);
                    }

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reverts only when a context user was set, since only then did Contextualiza run EXECUTE
        /// AS; CONTEXT_INFO is left as it was set.
        /// </summary>
        private void Descontextualiza(SqlConnection sqlConn)
        {
            //Me aseguro de devolver la misma conexion que me han dado
            //Descontextualizar la conexión (si se ha contecxtualizado antes) para que se pueda volver a coger del pool de conexiones

            string sqlStatement = "";
            try
            {
                if (_dbContext == null)
                {
                    return;
                }
                if (string.IsNullOrEmpty(_dbContext.UsuarioContexto))
                {
                    return;
                }

                sqlStatement = @"REVERT;";
                using (SqlCommand cmdSelect = new SqlCommand(sqlStatement, sqlConn))
                {
                    cmdSelect.CommandTimeout = 0;
                    cmdSelect.ExecuteScalar();
                    if (!string.IsNullOrEmpty(sqlInfoMessage))
                    {
                        throw new ProcException(sqlInfoMessage, sqlState);
                    }

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Runs for every info message and, through FireInfoMessageEventOnUserErrors, for user
        /// errors too; it appends each line free of the noise terms and records state and number,
        /// so after several errors the fields hold those of the last one.
        /// </summary>
        private void Connection_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            // Lines containing any of these terms, compared case-insensitively, stay out of
            // sqlInfoMessage, though their state and number are still recorded.
            IList<string> terminos = new List<string>() { "TRAZA", "CONFIGURACIÓN DE IDIOMA", "ADVERTENCIA:", "LA TRANSACCIÓN TERMINÓ EN EL DESENCADENADOR", "ANSI_WARNINGS" };

            foreach (SqlError err in e.Errors)
            {
                // A multi-line message is split so each line is filtered on its own: "A\r\nTRAZA
                // b" loses its \n, splits on \r into "A" and "TRAZA b", and only "A" is kept.
                if(err.Message.Contains("\r"))
                {
                    string mensaje = err.Message.Replace("\n", "");
                    string[] mensajes = mensaje.Split(new string[] { "\r" }, StringSplitOptions.None);
                    foreach (string trozo in mensajes)
                    {
                        // The first kept piece starts the text; each later one follows a newline.
                        sqlInfoMessage += terminos.Any(termino => trozo.IndexOf(termino, StringComparison.OrdinalIgnoreCase) >= 0) ? "" : string.IsNullOrEmpty(sqlInfoMessage) ? trozo : string.Format("{0}{1}", Environment.NewLine, trozo);
                    }
                }
                else
                {
                    sqlInfoMessage += terminos.Any(termino => err.Message.IndexOf(termino, StringComparison.OrdinalIgnoreCase) >= 0) ? "" : string.IsNullOrEmpty(sqlInfoMessage) ? err.Message : string.Format("{0}{1}", Environment.NewLine, err.Message);
                }
                sqlState = err.State;
                sqlErrNumber = err.Number;
            }
        }

        #endregion
    }

    /// <summary>
    /// Wraps the list so foreach can run over it through GetEnumerator; foreach over an instance
    /// whose list is null throws NullReferenceException.
    /// </summary>
    public class procParams
    {
        public List<procParam> parametros;
        public IEnumerator<procParam> GetEnumerator()
        {
            foreach (var parametro in parametros)
            {
                yield return parametro;
            }
        }

    }

    /// <summary>
    /// One named value; Nombre is given without the leading @, which the callers add, and
    /// EjecutaStore writes output values into Valor.
    /// </summary>
    public class procParam
    {
        public string Nombre;
        public object Valor;
    }

}
