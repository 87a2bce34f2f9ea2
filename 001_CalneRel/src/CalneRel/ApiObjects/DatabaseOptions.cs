/*
 * Holds the database connection settings, bound in Program from the "Data" configuration section
 * and injected as IOptions<DatabaseOptions>.
 */
namespace ApiObjects
{
    public class DatabaseOptions
    {
        public string Server { get; set; }
        public string Database { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string ConnectionString { get; set; }
        public int NumeroReintentos { get; set; }
        public int TiempoReintentos { get; set; }
    }
}
