/*
 * Represents an API user and runs the session lifecycle against the Ahora_Sesion table. The
 * constructors check the credentials by opening a connection, then keep the user name and password
 * along with copies produced by ApiEncryption.AESEncrypt, the application id and the workstation.
 * Login, ValidaToken and LoginTPV fill the employee, company, branch and session ids from the
 * database, while CompruebaSesion, LogoutTPV and Logout check or remove session rows. Each
 * database step builds its own Connection from _dbOptions. Most methods rethrow failures as a
 * plain Exception whose message is the helper's sqlInfoMessage when set, else the original
 * message.
 */
using Microsoft.Extensions.Options;
using System;
using System.Data;
using System.Data.SqlClient;

namespace ApiObjects
{
    public class User
    {
        /// <summary>
        /// Options handed to every Connection this class creates. The single-argument constructor
        /// sets only this field, leaving all identity properties empty until later calls fill them.
        /// </summary>
        private readonly IOptions<DatabaseOptions> _dbOptions;

        public string UserName { get; set; }

        /// <summary>
        /// Protected, so outside code sees only the PasswordEncrypt copy.
        /// </summary>
        protected string Password { get; set; }

        public string UserNameEncrypt { get; set; }

        public string PasswordEncrypt { get; set; }


        /// <summary>
        /// The numeric ids start at 0 and are filled by Login, ValidaToken or the TPV login. In
        /// Login and DatosEmpleado, IdEmpresa and IdDepartamento are parsed as short. A stored
        /// value such as 40000 therefore fails short.TryParse and becomes 0.
        /// </summary>
        public int IdEmpleado { get; set; }

        public int IdDepartamento { get; set; }

        public int IdGrupoSeguridad { get; set; }

        public int IdEmpresa { get; set; }

        public int IdDelegacion { get; set; }

        public string Equipo { get; set; }

        public string ApplicationID { get; set; }

        /// <summary>
        /// IdDoc of this user's row in Ahora_Sesion. CompruebaSesion matches against it, and Login
        /// and CrearSesionTPV set it.
        /// </summary>
        public int IdDocSesion { get; set; }

        public string Nombre { get; set; }

        public string Apellidos { get; set; }

        public bool EsAdmin { get; set; }


        /// <summary>
        /// Performs no database access; it only keeps the options.
        /// </summary>
        public User(IOptions<DatabaseOptions> dbOptions) {
            _dbOptions = dbOptions;
        }

        /// <summary>
        /// Verifies the credentials first with TestConnection, so a failed connection throws before
        /// any property is set. On success it stores the plain and encrypted user name and
        /// password. A null or empty password gives an empty PasswordEncrypt instead of being
        /// encrypted. Any failure is rethrown as a plain Exception carrying only the message.
        /// </summary>
        public User(string userName, string password, string applicationId, string equipo, IOptions<DatabaseOptions> dbOptions)
        {
            _dbOptions = dbOptions;

            try
            {
                TestConnection(userName, password, _dbOptions);

                UserName = userName;
                Password = password;

                ApiEncryption rj = new ApiEncryption();
                UserNameEncrypt = rj.AESEncrypt(UserName, false);
                PasswordEncrypt = (string.IsNullOrEmpty(Password) ? "" : rj.AESEncrypt(Password, false));

                ApplicationID = applicationId;
                Equipo = equipo;
            }
            catch (Exception ex)
            {
                throw (new Exception(ex.Message));
            }
        }

        /// <summary>
        /// Behaves like the previous constructor and also records an existing session's
        /// IdDocSesion, which CompruebaSesion needs.
        /// </summary>
        public User(string userName, string password, string applicationId, string equipo, int iddocsesion, IOptions<DatabaseOptions> dbOptions)
        {
            _dbOptions = dbOptions;

            try
            {
                TestConnection(userName, password, _dbOptions);

                UserName = userName;
                Password = password;

                ApiEncryption rj = new ApiEncryption();
                UserNameEncrypt = rj.AESEncrypt(UserName, false);
                PasswordEncrypt = (string.IsNullOrEmpty(Password) ? "" : rj.AESEncrypt(Password, false));

                ApplicationID = applicationId;
                Equipo = equipo;
                IdDocSesion = iddocsesion;
            }
            catch (Exception ex)
            {
                throw (new Exception(ex.Message));
            }
        }

        /// <summary>
        /// Runs AhoraAPI_Login for UserName, ApplicationID and Equipo and copies the first returned
        /// row into the identity properties, including the new IdDocSesion. Parameters are bound by
        /// name, so the order of the AddWithValue calls does not matter. If the procedure returns
        /// no row, the method throws "Session error.".
        /// </summary>
        public void Login()
        {
            SqlConnection sqlConnection = null;
            Connection baseDatos = null;
            short idShort = 0;
            int idInt = 0;

            try
            {
                baseDatos = new Connection(UserName, ApplicationID, _dbOptions);
                sqlConnection = baseDatos.GetConnection();
                string sSQL = baseDatos.SetSQLString("EXEC AhoraAPI_Login @Usuario, @IdAplic, @Equipo;", true, false, false, true);
                SqlCommand sqlCommand = new SqlCommand(sSQL, sqlConnection);
                sqlCommand.Parameters.Clear();
                sqlCommand.Parameters.AddWithValue("@IdAplic", ApplicationID);
                sqlCommand.Parameters.AddWithValue("@Usuario", UserName);
                sqlCommand.Parameters.AddWithValue("@Equipo", Equipo);

                sqlCommand.Connection.Open();

                using (SqlDataReader reader = sqlCommand.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Each id is parsed from the column text, and a null or non-numeric value
                        // gives 0 instead of failing. For example, DBNull turns into "", which
                        // fails to parse and yields 0.
                        IdEmpresa = (short.TryParse(reader["IdEmpresa"].ToString(), out idShort) ? idShort : 0);
                        IdDelegacion = (int.TryParse(reader["IdDelegacion"].ToString(), out idInt) ? idInt : 0);
                        IdEmpleado = (int.TryParse(reader["IdEmpleado"].ToString(), out idInt) ? idInt : 0);
                        IdDepartamento = (short.TryParse(reader["IdDepartamento"].ToString(), out idShort) ? idShort : (short)0);
                        IdGrupoSeguridad = (int.TryParse(reader["IdGrupoSeguridad"].ToString(), out idInt) ? idInt : 0);
                        // ApplicationID and Equipo are replaced by the values the procedure
                        // returns.
                        ApplicationID = Convert.ToString(reader["IdAplic"]);
                        Equipo = Convert.ToString(reader["Equipo"]);
                        IdDocSesion = (int.TryParse(reader["IdDoc"].ToString(), out idInt) ? idInt : 0);
                        Nombre      = reader["Nombre"].ToString();
                        Apellidos   = reader["Apellidos"].ToString();
                    }
                    else
                    {
                        throw new Exception("Session error.");
                    }
                }
            }
            catch (Exception ex)
            {
                // When the Connection helper has captured a message in sqlInfoMessage, that
                // message replaces the exception text.
                throw (new Exception((string.IsNullOrEmpty(baseDatos.sqlInfoMessage) ? ex.Message : baseDatos.sqlInfoMessage)));
            }
            finally
            {
                // The connection is closed in finally, so it is released whether the read
                // succeeded or threw.
                if (sqlConnection != null && sqlConnection.State == ConnectionState.Open) sqlConnection.Close();
            }
        }

        /// <summary>
        /// Counts the session rows matching UserName, IdDocSesion and ApplicationID and returns
        /// true only for exactly one. A count of 0 (no session) or 2 (duplicates) both return
        /// false. Exceptions propagate unchanged from this method.
        /// </summary>
        public bool CompruebaSesion()
        {
            Connection baseDatos = new Connection(ApplicationID, _dbOptions);

            using (SqlConnection sqlConnection = baseDatos.GetConnection())
            {
                sqlConnection.Open();

                // Single quotes are doubled so each value fits inside its quoted literal; for
                // example, ab'c becomes ab''c. IdDocSesion is an int and goes in unquoted.
                string usuario = UserName.Replace("'", "''");
                string aplicacion = ApplicationID.Replace("'", "''");

                SqlCommand comando = new SqlCommand($"SELECT COUNT(1) FROM Ahora_Sesion WHERE Usuario='{usuario}' AND IdDoc = {IdDocSesion} AND IdAplic='{aplicacion}'", sqlConnection);
                // COUNT yields an int, so the direct unboxing cast holds.
                int rc = (int)comando.ExecuteScalar();

                sqlConnection.Close();

                if (rc != 1) return false;
            }
            return true;
        }

        /// <summary>
        /// Opens a point-of-sale session in four steps. DatosEmpleado loads the employee by login,
        /// and DatosCaja then overwrites IdEmpresa and IdDelegacion with the cash register's
        /// values. BorrarSesionTPV clears earlier rows, and CrearSesionTPV inserts the new row and
        /// reads its IdDoc. The order matters: the delete needs IdEmpleado, and the IdDoc lookup
        /// relies on stale rows being gone. When loginPrincipal is true, every session of the
        /// employee in the application is removed; when false, only those on this Equipo are
        /// removed.
        /// </summary>
        public void LoginTPV(int idCaja, bool loginPrincipal = true) {
            try
            {
                DatosEmpleado();
                DatosCaja(idCaja);

                BorrarSesionTPV(loginPrincipal);
                CrearSesionTPV();
            }
            catch(Exception ex)
            {
                throw (new Exception(ex.Message));
            }

        }

        /// <summary>
        /// Deletes every session row of the employee in the given application, on any workstation.
        /// It uses only its arguments and _dbOptions, not the instance's identity properties. Zero
        /// deleted rows means there was no session and raises "Usuario no logeado."; -1 is treated
        /// as a failure.
        /// </summary>
        public void LogoutTPV(int idEmpleado, string applicationId)
        {
            SqlConnection sqlConnection = null;
            Connection baseDatos = null;
            try
            {
                if (string.IsNullOrEmpty(applicationId))
                    throw new Exception("Token no recibido.");

                baseDatos = new Connection(applicationId, _dbOptions);
                sqlConnection = baseDatos.GetConnection();

                string sSQL = baseDatos.SetSQLString("DELETE FROM Ahora_Sesion WHERE IdEmpleado = @IdEmpleado AND IdAplic = @IdAplic;", true, false, false, true);

                SqlCommand sqlCommand = new SqlCommand(sSQL, sqlConnection);

                sqlCommand.Parameters.AddWithValue("@IdEmpleado", idEmpleado);
                sqlCommand.Parameters.AddWithValue("@IdAplic", applicationId);

                sqlConnection.Open();
                int rc = sqlCommand.ExecuteNonQuery();

                if (rc == 0)
                    throw new Exception("Usuario no logeado.");

                if (rc == -1)
                    throw new Exception("Error logout");


            }
            catch (Exception ex)
            {
                // baseDatos is null-checked here because the application-id check can throw before
                // it is created.
                throw (new Exception((string.IsNullOrEmpty(baseDatos?.sqlInfoMessage) ? ex.Message : baseDatos.sqlInfoMessage)));
            }
            finally
            {
                if (sqlConnection != null && sqlConnection.State == ConnectionState.Open) sqlConnection.Close();
            }
        }

        /// <summary>
        /// Works like the two-argument overload but only deletes rows on the given Equipo, so
        /// sessions on other workstations remain.
        /// </summary>
        public void LogoutTPV(int idEmpleado, string applicationId, string equipo)
        {
            SqlConnection sqlConnection = null;
            Connection baseDatos = null;
            try
            {
                if (string.IsNullOrEmpty(applicationId))
                    throw new Exception("Token no recibido.");

                baseDatos = new Connection(applicationId, _dbOptions);
                sqlConnection = baseDatos.GetConnection();
                // The message is cleared right after the connection is obtained. The catch then
                // uses the exception's own text unless the helper records a new message
                // afterwards.
                baseDatos.sqlInfoMessage = "";

                string sSQL = baseDatos.SetSQLString("DELETE FROM Ahora_Sesion WHERE IdEmpleado = @IdEmpleado AND IdAplic = @IdAplic AND Equipo = @Equipo;", true, false, false, true);

                SqlCommand sqlCommand = new SqlCommand(sSQL, sqlConnection);

                sqlCommand.Parameters.AddWithValue("@IdEmpleado", idEmpleado);
                sqlCommand.Parameters.AddWithValue("@IdAplic", applicationId);
                sqlCommand.Parameters.AddWithValue("@Equipo", equipo);

                sqlConnection.Open();
                int rc = sqlCommand.ExecuteNonQuery();

                if (rc == 0)
                    throw new Exception("Usuario no logeado.");

                if (rc == -1)
                    throw new Exception("Error logout");

                
            }
            catch (Exception ex)
            {
                throw (new Exception((string.IsNullOrEmpty(baseDatos?.sqlInfoMessage) ? ex.Message : baseDatos.sqlInfoMessage)));
            }
            finally
            {
                if (sqlConnection != null && sqlConnection.State == ConnectionState.Open) sqlConnection.Close();
            }
        }

        /// <summary>
        /// Ends a session through the AhoraAPI_Logout procedure, and both applicationId and equipo
        /// must be non-empty. The affected-row count decides the outcome: 0 raises "User not
        /// logged.", -1 raises "Logout error", and any other value counts as success.
        /// </summary>
        public void Logout(int idEmpleado, string applicationId, string equipo)
        {
            SqlConnection sqlConnection = null;
            Connection baseDatos = null;
            try
            {
                if (string.IsNullOrEmpty(applicationId) || string.IsNullOrEmpty(equipo))
                    throw new Exception("Token no recibido.");

                baseDatos = new Connection(applicationId, _dbOptions);
                sqlConnection = baseDatos.GetConnection();
                string sSQL = baseDatos.SetSQLString("EXEC AhoraAPI_Logout @IdEmpleado, @IdAplic, @Equipo;", true, false, false, true);


                SqlCommand sqlCommand = new SqlCommand(sSQL, sqlConnection);

                sqlCommand.Parameters.AddWithValue("@IdEmpleado", idEmpleado);
                sqlCommand.Parameters.AddWithValue("@IdAplic", applicationId);
                sqlCommand.Parameters.AddWithValue("@Equipo", equipo);

                sqlConnection.Open();
                int rc = sqlCommand.ExecuteNonQuery();

                if (rc == 0)
                    throw new Exception("User not logged.");

                if (rc == -1)
                    throw new Exception("Logout error");

                
            }
            catch (Exception ex)
            {
                throw (new Exception((string.IsNullOrEmpty(baseDatos?.sqlInfoMessage) ? ex.Message : baseDatos.sqlInfoMessage)));
            }
            finally
            {
                if (sqlConnection != null && sqlConnection.State == ConnectionState.Open) sqlConnection.Close();
            }
        }

        /// <summary>
        /// Checks credentials by opening and then closing a connection built from userName and
        /// password; success is simply the absence of an exception. A non-null dbOptions argument
        /// overrides the field.
        /// </summary>
        public void TestConnection(string userName, string password, IOptions<DatabaseOptions> dbOptions = null)
        {
            SqlConnection sqlConnection = null;
            Connection baseDatos = null;

            try
            {
                baseDatos = new Connection(ApplicationID, (dbOptions != null ? dbOptions : _dbOptions));
                sqlConnection = baseDatos.GetConnection(userName, password);
                sqlConnection.Open();
            
            }
            catch (Exception ex)
            {
                throw (new Exception((string.IsNullOrEmpty(baseDatos.sqlInfoMessage) ? ex.Message : baseDatos.sqlInfoMessage)));
            }
            finally
            {
                if (sqlConnection != null && sqlConnection.State == ConnectionState.Open) sqlConnection.Close();
            }
        }

        /// <summary>
        /// Calls AhoraAPI_RefreshToken with the given user, application, workstation and session
        /// id. It returns true as soon as the row's Existe is true. Otherwise it copies the row's
        /// ids and names into this instance and returns false, and no row at all throws "Session
        /// error.". The connection is built from the instance's UserName and ApplicationID rather
        /// than from the arguments, so it depends on those properties.
        /// </summary>
        public bool ValidaToken(string userName, string applicationID, string equipo, int idDocSesion)
        {
            SqlConnection sqlConnection = null;
            Connection baseDatos = null;

            try
            {
                baseDatos = new Connection(UserName, ApplicationID, _dbOptions);

                sqlConnection = baseDatos.GetConnection();

                string sSQL = baseDatos.SetSQLString("EXEC AhoraAPI_RefreshToken @Usuario, @IdAplic, @Equipo, @IdDoc;", true, false, false, true);

                SqlCommand sqlCommand = new SqlCommand(sSQL, sqlConnection);
                sqlCommand.Parameters.Clear();
                sqlCommand.Parameters.AddWithValue("@IdAplic", applicationID);
                sqlCommand.Parameters.AddWithValue("@Usuario", userName);
                sqlCommand.Parameters.AddWithValue("@Equipo", equipo);
                sqlCommand.Parameters.AddWithValue("@IdDoc", idDocSesion);

                sqlCommand.Connection.Open();

                using (SqlDataReader reader = sqlCommand.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        if ((bool)reader["Existe"])
                            return true;

                        // Unlike Login, these values are unboxed directly. IdEmpresa and
                        // IdDepartamento must therefore come back as Int16 and the other ids as
                        // Int32. A DBNull or any other type throws InvalidCastException, which is
                        // rethrown as a plain message.
                        IdEmpresa = (short)reader["IdEmpresa"];
                        IdDelegacion = (int)reader["IdDelegacion"];

                        IdEmpleado = (int)reader["IdEmpleado"];
                        IdDepartamento = (short)reader["IdDepartamento"];
                        IdGrupoSeguridad = (int)reader["IdGrupoSeguridad"];
                        ApplicationID = reader["IdAplic"].ToString();
                        Equipo = reader["Equipo"].ToString();
                        IdDocSesion = (int)reader["IdDoc"];
                        Nombre      = reader["Nombre"].ToString();
                        Apellidos   = reader["Apellidos"].ToString();
                    }
                    else
                        throw new Exception("Session error.");
                }
            }
            catch (Exception ex)
            {
                throw (new Exception((string.IsNullOrEmpty(baseDatos.sqlInfoMessage) ? ex.Message : baseDatos.sqlInfoMessage)));
            }
            finally
            {
                if (sqlConnection != null && sqlConnection.State == ConnectionState.Open) sqlConnection.Close();
            }

            // Reached only after a row with Existe false has been copied into the properties.
            return false;
        }

        #region private methods
        /// <summary>
        /// Loads the employee whose Login equals UserName, with department, company, branch,
        /// security group, names and an EsAdmin flag from funEsAdmin, where null counts as 0. If
        /// there is no result table or no row, it throws "Empleado no encontrado". When several
        /// rows match, the loop leaves the last row's values.
        /// </summary>
        private void DatosEmpleado()
        {
            short idShort = 0;
            int idInt = 0;

            Connection baseDatos = null;
            try
            {
                baseDatos = new Connection(UserName, ApplicationID, _dbOptions);

                // The user name is quote-doubled for the two literals below, and a null UserName
                // interpolates as an empty string.
                string usuario = UserName?.Replace("'", "''");

                string sSQL =  $@"SELECT 
                                                                        ED.IdEmpleado,
		                                                                D.IdDepartamento,
		                                                                ED.IdGrupoSegDoc,
                                                                        D.IdDelegacion,
                                                                        D.IdEmpresa,
		                                                                ED.Nombre,
		                                                                ED.Apellidos,
                                                                        ISNULL([dbo].[funEsAdmin]('{usuario}'), 0) AS EsAdmin
	                                                                FROM Empleados_Datos ED
		                                                                INNER JOIN Departamentos D ON ED.IdDepartamento = D.IdDepartamento
	                                                                WHERE ED.Login = '{usuario}'";

                DataSet dsEmpleado = baseDatos.GetDataSet(sSQL, CommandType.Text, null, null, null);

                if (dsEmpleado.Tables.Count == 0 || dsEmpleado.Tables[0].Rows.Count == 0)
                    throw new Exception("Empleado no encontrado");

                foreach (DataRow row in dsEmpleado.Tables[0].Rows)
                {
                    IdEmpleado = (int.TryParse(row["IdEmpleado"].ToString(), out idInt) ? idInt : 0);
                    IdDepartamento = (short.TryParse(row["IdDepartamento"].ToString(), out idShort) ? idShort : (short)0);
                    IdGrupoSeguridad = (int.TryParse(row["IdGrupoSegDoc"].ToString(), out idInt) ? idInt : 0);
                    IdDelegacion = (int.TryParse(row["IdDelegacion"].ToString(), out idInt) ? idInt : 0);
                    IdEmpresa = (short.TryParse(row["IdEmpresa"].ToString(), out idShort) ? idShort : (short)0);
                    Nombre      = row["Nombre"].ToString();
                    Apellidos   = row["Apellidos"].ToString();
                    // EsAdmin is unboxed directly, so the expression must yield a bit (bool)
                    // value, or the cast throws.
                    EsAdmin     = (bool)row["EsAdmin"];
                }
            }
            catch (Exception ex)
            {
                throw (new Exception((string.IsNullOrEmpty(baseDatos.sqlInfoMessage) ? ex.Message : baseDatos.sqlInfoMessage)));
            }
        }



        /// <summary>
        /// Reads cash register idCaja and sets IdEmpresa from its Delegaciones row and IdDelegacion
        /// from the register, overwriting the values DatosEmpleado set. An unknown idCaja throws
        /// "Caja no encontrada", and the other ids are left as they were.
        /// </summary>
        private void DatosCaja(int idCaja)
        {
            short idShort = 0;
            int idInt = 0;

            Connection baseDatos = null;
            try
            {
                baseDatos = new Connection(UserName, ApplicationID, _dbOptions);

                string sSQL = $@"SELECT 
                                                                        D.IdEmpresa,
		                                                                C.IdDelegacion
	                                                                FROM Cajas C 
		                                                                INNER JOIN Delegaciones D ON C.IdDelegacion = D.IdDelegacion 
	                                                                WHERE C.IdCaja = {idCaja}";

                DataSet dsCaja = baseDatos.GetDataSet(sSQL, CommandType.Text, null, null, null);

                if (dsCaja.Tables.Count == 0 || dsCaja.Tables[0].Rows.Count == 0)
                    throw new Exception("Caja no encontrada");

                foreach (DataRow row in dsCaja.Tables[0].Rows)
                {

                    IdEmpresa = (short.TryParse(row["IdEmpresa"].ToString(), out idShort) ? idShort : (short)0);
                    IdDelegacion = (int.TryParse(row["IdDelegacion"].ToString(), out idInt) ? idInt : 0);
                }
            }
            catch (Exception ex)
            {
                throw (new Exception((string.IsNullOrEmpty(baseDatos.sqlInfoMessage) ? ex.Message : baseDatos.sqlInfoMessage)));
            }
        }

        /// <summary>
        /// Deletes earlier sessions of IdEmpleado in ApplicationID before a new one is inserted.
        /// With loginPrincipal false, the delete is narrowed to the current Equipo. Deleting zero
        /// rows is normal, and only -1 from ExecuteSql counts as an error.
        /// </summary>
        private void BorrarSesionTPV(bool loginPrincipal)
        {
            Connection baseDatos = null;
            try
            {
                baseDatos = new Connection(UserName, ApplicationID, _dbOptions);

                if (string.IsNullOrEmpty(ApplicationID))
                    throw new Exception("No está establecida la aplicación");

                string aplicacion = ApplicationID.Replace("'", "''");
                // A null Equipo interpolates as an empty string, so the narrowed delete then
                // matches Equipo = ''.
                string equipo = Equipo?.Replace("'", "''");

                string sSQL = $"DELETE FROM Ahora_Sesion WHERE IdAplic='{aplicacion}' AND IdEmpleado={IdEmpleado}";

                if (!loginPrincipal)
                {
                    sSQL += $" AND Equipo = '{equipo}'";
                }

                int rc = baseDatos.ExecuteSql(sSQL);

                if (rc == -1)
                    throw new Exception("Error regularizando sesión");

            }
            catch (Exception ex)
            {
                throw (new Exception((string.IsNullOrEmpty(baseDatos.sqlInfoMessage) ? ex.Message : baseDatos.sqlInfoMessage)));
            }
        }

        private void CrearSesionTPV()
        {
            Connection baseDatos = null;
            try
            {
                baseDatos = new Connection(UserName, ApplicationID, _dbOptions);

                if (string.IsNullOrEmpty(ApplicationID))
                    throw new Exception("No está establecida la aplicación");

                string aplicacion = ApplicationID.Replace("'", "''");
                string equipo = Equipo?.Replace("'", "''");
                string usuario = UserName?.Replace("'", "''");

                int rc = baseDatos.ExecuteSql(
                            $@"INSERT INTO Ahora_Sesion (SpId, IdEmpresa, IdDelegacion, IdEmpleado, IdDepartamento, IdGrupoSeguridad, IdAplic, Exclusivo, Equipo, Usuario)
                                                              VALUES (@@SPID, {IdEmpresa}, {IdDelegacion}, {IdEmpleado}, {IdDepartamento}, {IdGrupoSeguridad}, '{aplicacion}', 0, '{equipo}', '{usuario}');"
                            );

                if (rc == -1)
                    throw new Exception("Error creando sesión");

                object oIdDoc = baseDatos.GetValue($"SELECT IdDoc FROM Ahora_Sesion WHERE IdEmpleado = {IdEmpleado} AND IdAplic = '{aplicacion}' AND Equipo = '{equipo}'");

                // A null result means the row was not found. Otherwise IdDoc is unboxed as int, so
                // the column must be Int32.
                if (oIdDoc == null)
                    throw new Exception("Error recuperando sesión");
                else
                    IdDocSesion = (int)oIdDoc;

            }
            catch (Exception ex)
            {
                throw (new Exception((string.IsNullOrEmpty(baseDatos.sqlInfoMessage) ? ex.Message : baseDatos.sqlInfoMessage)));
            }
        }

        #endregion

    }
}
