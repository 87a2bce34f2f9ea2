namespace ApiObjects
{
    using System.Xml.Serialization;

    /// <summary>
    /// Grupo de mensajes envíados por la APP.
    /// </summary>
    public class MessageGroup
    {
        /// <summary>
        /// Tipo del bloque.
        /// </summary>
        [XmlAttribute]
        public int type;

        /// <summary>
        /// Identificador del mensaje.
        /// </summary>
        [XmlAttribute]
        public int IdTipo;

        /// <summary>
        /// Mensaje.
        /// </summary>
        [XmlElement]
        public List<Message> Message;
    }

    /// <summary>
    /// Mensaje
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Identificador del mensaje.
        /// </summary>
        [XmlAttribute]
        public int IdTipo;

        /// <summary>
        /// Orden del mensaje en procesamiento.
        /// </summary>
        [XmlAttribute]
        public int order;

        /// <summary>
        /// Parametros del mensaje a enviar.
        /// </summary>
        [XmlArray("Parameters")]
        [XmlArrayItem("Parameter")]
        public List<ParameterElement> Parameters;
    }
}
