namespace ApiObjects
{
    using System.Collections.Generic;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// mensajes de retorno de la Api.
    /// </summary>
    [XmlRoot(ElementName = "API")]
    public class ApiResponse : IDisposable
    {
        private bool disposedValue;

        /// <summary>
        /// Elemento de respuesta de la Api.
        /// </summary>
        [XmlElement("API-Response")]
        public List<APIResponseElement> RenraviaAPI;

        /// <summary>
        /// Disposes each response element only when called through Dispose(); a null list is
        /// skipped, and the flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing && RenraviaAPI != null)
                {
                    foreach (APIResponseElement api in RenraviaAPI)
                    {
                        api.Dispose();
                    }
                }

                // Set even when disposing is false, so the elements are never touched again after
                // the first call.
                disposedValue = true;
            }
        }

        /// <summary>
        /// No finalizer is declared, so this is the only caller and always passes true.
        /// </summary>
        public void Dispose()
        {
            // No cambie este código. Coloque el código de limpieza en el método 'Dispose(bool disposing)'
            Dispose(disposing: true);
        }
    }

    /// <summary>
    /// Objeto de retorno de mensajes de la Api.
    /// </summary>
    [XmlRoot(ElementName = "API-Response")]
    public class APIResponseElement : IDisposable
    {
        /// <summary>
        /// Nombre del procedimiento.
        /// </summary>
        [XmlElement]
        public string Name;

        /// <summary>
        /// Orden del mensaje.
        /// </summary>
        [XmlElement]
        public int Order;

        /// <summary>
        /// Código de respuesta Http.
        /// </summary>
        [XmlElement]
        public int Status;

        /// <summary>
        /// Datos.
        /// </summary>
        [XmlElement]
        public DataElement? Data;

        private bool disposedValue;

        /// <summary>
        /// Datos a devolver de respuesta del mensaje.
        /// </summary>
        public class DataElement
        {
            /// <summary>
            /// Fila de datos a devolver.
            /// </summary>
            [XmlElement("R")]
            public XmlDocument Row;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // XmlDocument is not IDisposable, so dropping the reference is all the cleanup
                    // the data needs.
                    Data = null;
                }

                disposedValue = true;
            }
        }
        

        public void Dispose()
        {
            // No cambie este código. Coloque el código de limpieza en el método 'Dispose(bool disposing)'
            Dispose(disposing: true);
        }
    }
}
