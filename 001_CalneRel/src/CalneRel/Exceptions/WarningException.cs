namespace CalneRel.Exceptions
{
    /// <summary>
    /// Aviso de la actualización: el paso no se completó pero la actualización continúa.
    /// </summary>
    public class WarningException : Exception
    {
        public int IdActualizacion { get; }

        public WarningException(string message, int idActualizacion) : base(message)
        {
            IdActualizacion = idActualizacion;
        }
    }
}
