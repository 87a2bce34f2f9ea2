namespace ApiObjects
{
    /// <summary>
    /// Parámetros de la comprobación de nuevas versiones.
    /// </summary>
    public class ActualizadorCheckVersionParams
    {
        public string PackageName { get; set; }
        public IEnumerable<string>? RepositoryUrls { get; set; }
        public bool PrereleaseVersions { get; set; }
        public string? VersionSeleccionada { get; set; }
    }

    /// <summary>
    /// Parámetros de la ejecución de una actualización.
    /// </summary>
    public class ActualizadorUpdateParams
    {
        public int IdActualizacion { get; set; }
        public bool Backup { get; set; }
        public bool SingleUser { get; set; }
        public bool EliminarSesiones { get; set; }
        public int IdDocSesion { get; set; }
    }

    /// <summary>
    /// Estado de la actualización en curso.
    /// </summary>
    public class ActualizadorUpdateStatusResult
    {
        public bool Finished { get; set; }
        public int Porcentaje { get; set; }
        public string LastMessage { get; set; }
        public string WarningMessage { get; set; }
    }

    /// <summary>
    /// Estado del registro de actualización (IdEstado). Los nombres de cada grupo son el mismo estado.
    /// </summary>
    public enum UpdateRecordState
    {
        Creada = 0,
        NoInstalado = Creada,
        EspecificandoVersion = Creada,
        PreparandoActualizacion = 1,
        ScriptPreparado = 2,
        ListoParaActualizar = ScriptPreparado,
        Actualizando = 3,
        EjecutandoActualizacion = Actualizando,
        Actualizada = 4,
        ActualizadoOK = Actualizada,
        FinalizadoCorrecto = Actualizada,
        ErrorPreparandoActualizacion = -1,
        ErrorEjecutandoActualizacion = -2,
        ActualizadoKO = ErrorEjecutandoActualizacion,
        FinalizadoError = ErrorEjecutandoActualizacion,
        Cancelada = -3,
        PreparacionCancelada = Cancelada,
        ActualizacionCancelada = -4
    }

    /// <summary>
    /// Estado de la tarea de preparación.
    /// </summary>
    public enum ActualizadorPrepareState
    {
        CancelandoPreparacion = UpdateRecordState.PreparacionCancelada
    }
}

namespace ApiObjects.Responses
{
    /// <summary>
    /// Resultado de la comprobación de nuevas versiones.
    /// </summary>
    public class ActualizadorCheckVersionResult
    {
        public string LastVersion { get; set; }
        public string ReleaseNotes { get; set; }
        public IEnumerable<string> VersionesDisponibles { get; set; }
    }
}
