/*
 * Reports which SQL Server instance and database a user's connection reaches: DbData opens the
 * connection built from the user's ApplicationID and the database options, runs SELECT
 * @@SERVERNAME and DB_NAME(), and stores the results in Server and Dbname.
 */
using Microsoft.Extensions.Options;
using System;
using System.Data;
using System.Data.SqlClient;

namespace ApiObjects
{
    public class Comunicacion
    {
        #region Properties
        public String Server { get; set; }
        public String Dbname { get; set; }
        #endregion

        #region Variable(s)
        private readonly IOptions<DatabaseOptions> _dbOptions;
        private readonly User _currentUser;
        #endregion
        #region Constructors
        public Comunicacion(User currentUser, IOptions<DatabaseOptions> dbOptions)
        {
            _dbOptions = dbOptions;
            _currentUser = currentUser;
        }
        #endregion
        #region Funciones
        /// <summary>
        /// Throws before connecting unless the user has both an ApplicationID and an Equipo. Any
        /// failure is rethrown as a plain Exception whose message is the connection's
        /// sqlInfoMessage when that is set, and the original exception's message otherwise.
        /// </summary>
        public void DbData()
        {
            SqlConnection cn = null;
            Connection connection = null;
            try
            {
                if (string.IsNullOrEmpty(_currentUser.ApplicationID) || string.IsNullOrEmpty(_currentUser.Equipo))
                    throw new Exception("Token no recibido.");

                connection = new Connection(_currentUser.ApplicationID, _dbOptions);
                cn = connection.GetConnection();
                connection.ResetConnectionInfo();

                string sql = connection.SetSQLString("SELECT @@SERVERNAME as 'server', DB_NAME() as 'dbname';", true, false, false, true);
                SqlCommand cmd = new SqlCommand(sql, cn);

                //Abrimos la BBDD
                cn.Open();

                //Generamos un objeto datareader con la propiedad execute reader del comando de consulta anterior
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    //Leemos la info de la consulta
                    if (dr.Read())
                    {
                        Server = Convert.ToString(dr["server"]);
                        Dbname = Convert.ToString(dr["dbname"]);
                    }
                    else
                    {
                        throw new Exception("Session error.");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(connection == null || string.IsNullOrEmpty(connection.sqlInfoMessage) ? ex.Message : connection.sqlInfoMessage);
            }
            finally
            {
                //Cerramos la conexión con la BBDD
                if (cn != null && cn.State == ConnectionState.Open)
                {
                    cn.Close();
                }
            }
        }
        #endregion
    }
}
