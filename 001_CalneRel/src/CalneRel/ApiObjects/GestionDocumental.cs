/*
 * Reads pending documents from the vAPI_GestDoc_Documentos view, decodes each Base64 body and
 * writes it as a file in its folder, deletes the temporary row once the file is written, and
 * returns an XML report. Documentos drives the loop, SaveFile and CreateFolder do the disk work,
 * and SerializeClass turns the APIGestDoc report into an XmlDocument without namespace
 * declarations. A failure on one document is recorded in that document's Mensaje, and the
 * remaining rows are still processed. Only failures while reading the view, reading a row's Id, or
 * building the XML abort the call.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;
using System.Xml.Serialization;

namespace ApiObjects
{
    #region .: Generación del xml de respuesta :.
    /// <summary>
    /// Clase que define la estructura y datos del XML de respuesta.
    /// </summary>
    [XmlRoot(ElementName = "APIGestDoc")]
    public class APIGestDoc
    {
        // Array de APIGestDocument = document en la clase de respuesta.
        [XmlElement()]
        public List<APIGestDocument> Document;
    }
    /// <summary>
    /// Clase que define la estructura y datos del XML de respuesta.
    /// </summary>
    public class APIGestDocument
    {
        [XmlElement()]
        public int ID;
        /// <summary>
        /// Carpeta donde almacenar el documento.
        /// </summary>
        [XmlIgnore()]
        [XmlElement()]
        public string Folder;
        [XmlElement()]
        public string Name;
        /// <summary>
        /// XmlIgnore keeps the Base64 body out of the response, and Folder is excluded the same
        /// way, so each Document element holds only ID, Name and Mensaje.
        /// </summary>
        [XmlIgnore()]
        [XmlElement()]
        public string Base64;
        [XmlElement()]
        public string Mensaje;
    }
    #endregion
    public class GestionDocumental
    {
        private readonly IOptions<DatabaseOptions> _dbOptions;
        /// <summary>
        /// Constructora
        /// </summary>
        /// <param name="dbOptions">Opciones de la base de datos</param>
        public GestionDocumental(IOptions<DatabaseOptions> dbOptions)
        {
            _dbOptions = dbOptions;
        }
        /// <summary>
        /// Metodo que obtiene los documentos de la vista vAPI_GestDoc_Documentos y los guarda en disco
        /// </summary>
        /// <returns></returns>
        public XmlDocument Documentos()
        {
            Connection Conexion = null;
            // The list starts empty, so an empty view yields an APIGestDoc root with no Document
            // children.
            APIGestDoc Resultado = new APIGestDoc { Document = new List<APIGestDocument>() };

            try
            {
                Conexion = new Connection(_dbOptions);
                // The view must expose the columns Id, Base64, Folder and name; a missing column
                // makes the row indexer throw and aborts the whole call.
                var dsItems = Conexion.GetDataSet("SELECT * FROM vAPI_GestDoc_Documentos", System.Data.CommandType.Text, null, null, null);
                var dtItems = dsItems.Tables[0];

                foreach (DataRow drItem in dtItems.Rows)
                {
                    // The direct cast requires Id to be a non-null int. A DBNull or another
                    // numeric type throws outside the inner try and stops the batch.
                    int Id = (int)drItem["Id"];
                    APIGestDocument Documento = new APIGestDocument
                    {
                        ID = Id,
                        Base64 = drItem["Base64"].ToString(),
                        Folder = drItem["Folder"].ToString(),
                        Name = drItem["name"].ToString()
                    };
                    // The file is written before the delete, so a row is removed only after its
                    // file exists. If the delete fails, the file stays on disk and the document is
                    // reported with the error text.
                    try
                    {
                        SaveFile(Documento.Base64, Documento.Folder, Documento.Name);
                        // Only rows marked Temporal = 1 are removed; other rows stay in the table.
                        Conexion.ExecuteSql(String.Format("Delete Documentos_Documento_B64 WHERE Temporal = 1 AND Id = {0}", Documento.ID));
                        Documento.Mensaje = "Documento generado.";
                    }
                    catch (Exception ex)
                    {
                        Documento.Mensaje = string.Format("Error en documento: {0}", ex.Message);
                    }
                    Resultado.Document.Add(Documento);
                }
                return SerializeClass(Resultado);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Método que a partir de un Base64 recibido, lo convierte a fichero binario y genera un fichero en el disco duro.
        /// </summary>
        /// <param name="base64">Cadena origen del fichero</param>
        /// <param name="folder">Directorio donde se va a generar el fichero en el servidor.</param>
        /// <param name="name">Nombre del fichero final</param>
        private void SaveFile(string base64, string folder, string name)
        {
            try
            {
                // Decoding runs before any folder or file is created, so invalid Base64 leaves the
                // disk untouched, and the FormatException ends up in the document's message.
                byte[] bytesDoc = Convert.FromBase64String(base64);
                // Missing folder levels are created; with false, no access rule is added.
                CreateFolder(folder, false);
                // FileMode.Create overwrites an existing file of the same name.
                using (FileStream fileStream = new FileStream(Path.Combine(folder, name), FileMode.Create))
                {
                    fileStream.Write(
                    bytesDoc,
                    0,
                    bytesDoc.Length);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #region .: Métodos de gestión de Directorios y Permisos :.  
        /// <summary>
        /// Permissions are applied only when the folder is newly created; an existing folder is
        /// left as it is.
        /// </summary>
        private void CreateFolder(string folder, bool SetPermission)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
                if (SetPermission)
                {
                    FolderPermission(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), folder);
                }
            }
        }

        /// <summary>
        /// Gives the SID full control on the folder itself and then adds an inherit-only rule, so
        /// that subfolders and files below receive the same rights.
        /// </summary>
        private void FolderPermission(SecurityIdentifier Sid, string folderPath)
        {
            FileSystemRights Rights = FileSystemRights.FullControl;
            bool modified;

            // Membership access  
            InheritanceFlags Flags = InheritanceFlags.None;

            FileSystemAccessRule FolderSecurity = new FileSystemAccessRule(Sid, Rights, Flags, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);

            DirectoryInfo DirInfo = new DirectoryInfo(folderPath);
            DirectorySecurity Seguridad = DirInfo.GetAccessControl();
            // Set replaces any existing allow rules for this SID with the folder-only rule.
            Seguridad.ModifyAccessRule(AccessControlModification.Set, FolderSecurity, out modified);

            // Aplica a ficheros/Carpetas
            InheritanceFlags ContainerInherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            FileSystemAccessRule FileSecurity = new FileSystemAccessRule(Sid, Rights, ContainerInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);
            // Add merges the inheritable rule alongside the folder rule instead of replacing it.
            Seguridad.ModifyAccessRule(AccessControlModification.Add, FileSecurity, out modified);
            // Applay the new settings  
            DirInfo.SetAccessControl(Seguridad);
        }
        #endregion

        #region .:Métodos de Serialización :.

        /// <summary>
        /// Serializes straight into a new XmlDocument through a navigator writer. The namespace
        /// list holding one empty entry stops the serializer from adding xsi and xsd declarations
        /// to the root.
        /// </summary>
        private XmlDocument SerializeClass(object Class)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                System.Xml.XPath.XPathNavigator nav = doc.CreateNavigator();
                XmlSerializer xmlSerializer = new XmlSerializer(Class.GetType());
                XmlSerializerNamespaces empty = new XmlSerializerNamespaces(new System.Xml.XmlQualifiedName[] { System.Xml.XmlQualifiedName.Empty });
                using (XmlWriter writer = nav.AppendChild())
                {
                    // The writer must be disposed before returning, because the appended nodes are
                    // committed to doc only when it closes.
                    xmlSerializer.Serialize(writer, Class, empty);
                }
                return doc;

            }
            catch (Exception ex)
            {

                // Only the message text of the original exception is kept.
                throw new Exception(ex.Message);
            }

        }
        #endregion
    }
}
