namespace ApiObjects
{
    /// <summary>
    /// Errores devueltos por el api.
    /// </summary>
    public class ApiError
    {
        /// <summary>
        /// Wraps origin and message as Error { Origen, Mensaje }, so every error body the api
        /// returns has the same two-field shape.
        /// </summary>
        public ApiErrorRootNode GetApiError(string origen, string mensaje)
        {
            return new ApiErrorRootNode { Error = new ApiErrorNode { Origen = origen, Mensaje = mensaje } };
        }
    }

    public class ApiErrorRootNode
    {
        public ApiErrorNode Error { get; set; }
    }

    public class ApiErrorNode
    {
        public string Origen { get; set; }
        public string Mensaje { get; set; }
    }

    /// <summary>
    /// Respuesta correcta con datos.
    /// </summary>
    public class OkResultData<T>
    {
        public T Data { get; set; }

        public OkResultData(T data)
        {
            Data = data;
        }
    }

    /// <summary>
    /// Respuesta de petición incorrecta.
    /// </summary>
    public class BadRequestResult<T>
    {
        public T Error { get; set; }

        public BadRequestResult(T error)
        {
            Error = error;
        }
    }

    /// <summary>
    /// Respuesta del api con mensaje.
    /// </summary>
    public class ApiConstructorRespuesta<T>
    {
        /// <summary>
        /// The lower-case member name is what reflection-based serializers emit as the property
        /// name.
        /// </summary>
        public T message { get; set; }

        public ApiConstructorRespuesta(T message)
        {
            this.message = message;
        }
    }
}
