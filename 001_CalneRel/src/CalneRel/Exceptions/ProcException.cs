namespace CalneRel.Exceptions
{
    /// <summary>
    /// Error de ejecución de un proceso de base de datos con su estado SQL.
    /// </summary>
    public class ProcException : Exception
    {
        /// <summary>
        /// Values 100 to 599 pass through unchanged (404 gives 404). Otherwise 3 or more, such as
        /// 50 or 600, gives 500, and 2, 1, 0 or a negative value gives 400.
        /// </summary>
        public int SQLState { get; }

        /// <summary>
        /// Código HTTP que corresponde al estado SQL: 1 advertencia, 2 error, 3 grave; los estados HTTP se devuelven tal cual.
        /// </summary>
        public int HTTPState => SQLState >= 100 && SQLState <= 599 ? SQLState : SQLState >= 3 ? 500 : 400;

        public ProcException(string message, int sqlState) : base(message)
        {
            SQLState = sqlState;
        }
    }
}
