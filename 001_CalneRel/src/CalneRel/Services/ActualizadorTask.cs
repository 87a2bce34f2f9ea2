namespace CalneRel.Services
{
    /// <summary>
    /// Tarea del actualizador (descarga o preparación) con su hora de inicio.
    /// </summary>
    public class ActualizadorTask : Task
    {
        public DateTime StartDateTime { get; }
        public int IdActualizacion { get; set; }

        public ActualizadorTask(Action action, CancellationToken cancellationToken) : base(action, cancellationToken)
        {
            StartDateTime = DateTime.Now;
        }
    }

    /// <summary>
    /// Tarea de actualización con los pasos del script y los mensajes para el panel de actualización.
    /// </summary>
    public class ActualizadorUpdateTask : ActualizadorTask
    {
        public int PasosTotal { get; }
        public int PasosEjecutados { get; set; }
        public string LastMessage { get; set; }
        public string WarningMessage { get; set; }

        public ActualizadorUpdateTask(int pasos, Action action, CancellationToken cancellationToken) : base(action, cancellationToken)
        {
            PasosTotal = pasos;
        }
    }
}
