/*
 * Carries a context login, a session id and an application id.
 */
namespace ApiObjects
{
    public class DatabaseContext
    {
        public string UsuarioContexto { get; set; } = "";
        public int IdDocSesion { get; set; }
        public string IdAplicacion { get; set; } = "";
    }

}
