using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System;
using System.ComponentModel.DataAnnotations;
using System.Xml;
using System.Xml.Serialization;

namespace ApiObjects
{
    public class Imacash
    {
        private readonly IOptions<DatabaseOptions> _dbOptions;
        #region .: Construcción introducción de variables de clase :.
        /// <summary>
        /// Constructora
        /// </summary>
        /// <param name="dbOptions">Opciones de la base de datos</param>
        public Imacash(IOptions<DatabaseOptions> dbOptions)
        {
            _dbOptions = dbOptions;
        }
        #endregion

        /// <summary>
        /// Método para generar XML de respuesta
        /// </summary>
        /// <param name="Class">Objeto a serializar en el XML de respuesta</param>
        public XmlDocument SerializeClass(object Class)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                System.Xml.XPath.XPathNavigator nav = doc.CreateNavigator();
                // A null argument fails here, and the catch below rethrows it as a plain
                // Exception.
                XmlSerializer xmlSerializer = new XmlSerializer(Class.GetType());
                // Registering only the empty qualified name stops the serializer from adding the
                // default xsi and xsd namespace declarations to the root element.
                XmlSerializerNamespaces empty = new XmlSerializerNamespaces(new System.Xml.XmlQualifiedName[] { System.Xml.XmlQualifiedName.Empty });
                // The writer appends straight into the document. It must be disposed before the
                // document is returned, or the serialized content may not be flushed into it.
                using (XmlWriter writer = nav.AppendChild())
                {
                    xmlSerializer.Serialize(writer, Class, empty);
                }
                return doc;

            }
            catch (Exception ex)
            {
                // Callers receive only the message text; the original exception type is not kept.
                throw new Exception(ex.Message);
            }
        }



        /// <summary>
        /// Comunicación ServicioExterno -> Aplicación
        /// Esquema con los parámetros que llegan por URL desde ServicioExterno (e.j. Imacash)
        /// </summary>
        [XmlRoot("Transaccion")]
        public class TransaccionImacashParams
        {
            /// <summary>
            /// Identificador de la operación dentro de la aplicación
            /// </summary>
            [Required]
            public int IdOperacion;
            /// <summary>
            /// Identificación del id asociado a la operación en ImaCash
            /// </summary>
            [Required]
            public string IdImacash;
            /// <summary>
            /// Identificador del estado a que se quiere pasar dentro de la aplicación
            /// </summary>
            [Required]
            public int IdEstado;
            /// <summary>
            /// Resultado recibido en la URL de ImaCash
            /// </summary>
            public string Resultado;
        }
    }
}
