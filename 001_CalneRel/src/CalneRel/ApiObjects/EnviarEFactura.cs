/*
 * Sends a single text instruction to a Windows service on a given server over a named pipe, checks
 * whether a service is running, reads a frequency setting from a service's .config file, and lists
 * the current user's certificates. EFacturaParams carries the server, the service name and the
 * instruction into each call. Each call answers with a result object whose OK flag and message
 * fields describe the outcome, so expected failures do not throw. Unexpected exceptions are
 * rethrown as a new Exception that carries only the inner message text. The service name is also
 * used as the pipe name.
 */
using ApiUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Xml;

namespace ApiObjects
{
    /// <summary>
    /// Parámetros para el envío de instrucciones al servicio de EFactura
    /// </summary>
    public class EFacturaParams
    {
        /// <summary>
        /// Nombre del servidor del servicio
        /// </summary>
        [Required]
        public string ServidorServicio;
        /// <summary>
        /// Nombre del servicio
        /// </summary>
        [Required]
        public string ServidorServicioNombre;
        /// <summary>
        /// Instrucción a realizar
        /// </summary>
        [Required]
        public string Instruccion;
    }
        /// <summary>
        /// Clase para generar envíos de EFactura al servicio EFactura Ahora Impresión
        /// </summary>
    internal class EFactura
    {
        private readonly IConfiguration _iconfiguration;
        private readonly IOptions<DatabaseOptions> _dbOptions;
        #region .: Construcción introducción de variables de clase :.
        /// <summary>
        /// Constructora
        /// </summary>
        /// <param name="iconfiguration">Configuración</param>
        /// <param name="dbOptions">Opciones de la base de datos</param>
        public EFactura(IConfiguration iconfiguration, IOptions<DatabaseOptions> dbOptions)
        {
            _iconfiguration = iconfiguration;
            _dbOptions = dbOptions;
        }
        #endregion

        /// <summary>
        /// Runs the blocking pipe send on a thread-pool thread, so the caller is not held during
        /// the connect wait of up to 2 seconds. Validation and connection problems come back inside
        /// the result with OK false. Only faults outside the helper's own try, such as a null
        /// eFacturaParams, reach the catch below.
        /// </summary>
        public async Task<EFacturaResultado> DameEnviarEFactura(EFacturaParams eFacturaParams)
        {
            try
            {
                EFacturaResultado eFacturaResultado = new EFacturaResultado();
                // The lambda assigns to the captured variable, so the empty result created above
                // is replaced by the helper's result. The await ensures that the return sees the
                // assigned value.
                await Task.Run(()=> eFacturaResultado = MandaMensajeAServicioImpresionPipe(eFacturaParams));
                return eFacturaResultado;
            }
            catch (Exception ex)
            {
                // Only the message text of the inner exception is kept in the new exception.
                throw new Exception(string.Format("No ha sido posible comunicarse con Ahora Impresion: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Reports OK true with an empty error when Util.ServiceRunning returns true for the
        /// service name, and OK false otherwise. ServidorServicio and Instruccion are not read
        /// here.
        /// </summary>
        public async Task<EFacturaResultado> DameEstadoServicioEFactura(EFacturaParams eFacturaParams)
        {
            try
            {
                EFacturaResultado eFacturaResultado = new EFacturaResultado();
                var estadoServicio = Util.ServiceRunning(eFacturaParams.ServidorServicioNombre);
                if (estadoServicio)
                {
                    eFacturaResultado.OK = true;
                    eFacturaResultado.MensajeError = "";
                } else
                {
                    eFacturaResultado.OK = false;
                    eFacturaResultado.MensajeError = "Servicio NO ENCONTRADO O PARADO";
                }
                return eFacturaResultado;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error consultando estado del servicio: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Finds the service by a case-insensitive name match among the local machine's services.
        /// It then asks WMI for the service's start command, reads the fixed-name config file in
        /// the executable's folder, and returns the text of the userSettings setting named
        /// Frecuencia in Mensaje.
        /// </summary>
        public async Task<EFacturaResultado> DameFrecuenciaEFactura(EFacturaParams eFacturaParams)
        {
            try
            {
                EFacturaResultado eFacturaResultado = new EFacturaResultado();

                // Get all services
                ServiceController[] services = ServiceController.GetServices();

                // Encuentra el servicio que nos interesa
                var service = services.FirstOrDefault(s => s.ServiceName.Equals(eFacturaParams.ServidorServicioNombre, StringComparison.InvariantCultureIgnoreCase));
                // Only the name is matched, so a stopped service still passes this check; a
                // missing one ends here with OK false.
                if (service is null)
                {
                    eFacturaResultado.OK = false;
                    eFacturaResultado.MensajeError = "Servicio NO ENCONTRADO O PARADO";
                    return eFacturaResultado;
                }
                // Preset failure result. It is returned as it stands when the executable path has
                // no directory part, or when the config file parses but holds no Frecuencia
                // setting.
                eFacturaResultado.OK = false;
                eFacturaResultado.MensajeError = "Error no determinado";
                string serviceName = service.ServiceName;
                // Looks up the Win32_Service WMI instance by name to read PathName, the command
                // line the service is started with.
                using (ManagementObject wmiService = new ManagementObject(new ManagementPath("Win32_Service.Name='" + serviceName + "'")))
                {
                    string exePath = wmiService["PathName"] as string;
                    // A quoted PathName such as "C:\Svc\app.exe" -k splits on quotes into an empty
                    // first piece and the bare executable path as the second piece, which is kept.
                    if (exePath != null && exePath.StartsWith("\"")) exePath = exePath.Split('"')[1];
                    if (!string.IsNullOrEmpty(exePath))
                    {
                        string directory = Path.GetDirectoryName(exePath);
                        if (!string.IsNullOrEmpty(directory))
                        {
                            // El fichero de configuración se busca en la carpeta del ejecutable del servicio
                            // Ejemplo: Ahora_Impresion.exe.config
                            string fichero = Path.Combine(directory, "Ahora_Impresion.exe.config");
                            // Stays empty when the file is absent, so a missing file and an empty
                            // file both lead to the same error below.
                            string ficheroConfig = "";
                            if (File.Exists(fichero))
                            {
                                ficheroConfig = File.ReadAllText(fichero);
                            }
                            if (string.IsNullOrEmpty(ficheroConfig))
                            {
                                eFacturaResultado.OK = false;
                                eFacturaResultado.MensajeError = "Error leyendo el fichero de configuración del servicio";
                                return eFacturaResultado;
                            }
                            // Obtener la frecuencia del fichero .config en caso necesario obtener otros valores de configuración
                            XmlDocument xmlConfig = new XmlDocument();
                            xmlConfig.LoadXml(ficheroConfig);
                            // Only setting elements under
                            // /configuration/userSettings/My.MySettings are searched. XPath
                            // matching is case-sensitive, so the element names must match exactly.
                            XmlNodeList nodosSetting = xmlConfig.SelectNodes("/configuration/userSettings/My.MySettings/setting");
                            foreach (XmlNode nodoSetting in nodosSetting)
                            {
                                // The null check skips setting elements that have no name
                                // attribute. The break makes the first Frecuencia setting win.
                                if (nodoSetting.Attributes["name"] != null && nodoSetting.Attributes["name"].Value == "Frecuencia")
                                {
                                    // If the setting has no value child, SelectSingleNode returns
                                    // null, and the resulting exception surfaces through the
                                    // wrapper below.
                                    string frecuenciaServicio = nodoSetting.SelectSingleNode("value").InnerText;
                                    eFacturaResultado.OK = true;
                                    eFacturaResultado.Mensaje = frecuenciaServicio;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        eFacturaResultado.OK = false;
                        eFacturaResultado.MensajeError = "Servicio NO LOCALIZADO";
                    }
                }
                return eFacturaResultado;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error consultando estado del servicio: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Copies the descriptive fields of each certificate in the current user's personal store
        /// into StoredCertificate objects. An empty store is reported as OK false with a message
        /// rather than as an empty list.
        /// </summary>
        public async Task<StoredCertificateListResultado> DameCertificadosLocales()
        {
            StoredCertificateListResultado storedCertificatesListResult = new StoredCertificateListResultado();
            try
            {
                List<StoredCertificate> storedCertificates = new List<StoredCertificate>();
                System.Security.Cryptography.X509Certificates.X509Store x509Store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                x509Store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                System.Security.Cryptography.X509Certificates.X509Certificate2Collection x509CertificateCollection = x509Store.Certificates;
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 x509Certificate2 in x509CertificateCollection)
                {
                    StoredCertificate storedCertificate = new StoredCertificate();
                    storedCertificate.Subject = x509Certificate2.Subject;
                    storedCertificate.Issuer = x509Certificate2.Issuer;
                    storedCertificate.NotBefore = x509Certificate2.NotBefore;
                    storedCertificate.NotAfter = x509Certificate2.NotAfter;
                    storedCertificate.SerialNumber = x509Certificate2.SerialNumber;
                    // Name takes the DNS name from the certificate's subject alternative name
                    // extension; passing false selects the subject rather than the issuer.
                    storedCertificate.Name = x509Certificate2.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.DnsFromAlternativeName, false);
                    storedCertificates.Add(storedCertificate);
                }
                x509Store.Close();
                if (storedCertificates.Count > 0)
                {
                    storedCertificatesListResult.OK = true;
                    storedCertificatesListResult.StoredCertificates = storedCertificates;
                }
                else
                {
                    // StoredCertificates stays null on this branch.
                    storedCertificatesListResult.OK = false;
                    storedCertificatesListResult.MensajeError = "No se encuentran o no están disponibles los certificados en el usuario";
                }
                return storedCertificatesListResult;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error solicitando certificados locales: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Envía la instrucción al servicio de impresión a través de una tubería con nombre
        /// </summary>
        /// <param name="eFacturaParams">Parámetros del envío</param>
        /// <returns>Resultado del envío</returns>
        private EFacturaResultado MandaMensajeAServicioImpresionPipe(EFacturaParams eFacturaParams)
        {
            // The three inputs are checked in order, and the method returns on the first empty
            // one, so only the first missing field is reported.
            EFacturaResultado eFacturaResultado = new EFacturaResultado();
            if (string.IsNullOrEmpty(eFacturaParams.ServidorServicio))
            {
                eFacturaResultado.MensajeError = "Se requiere el nombre del Servidor del Servicio.";
                eFacturaResultado.OK = false;
                return eFacturaResultado;
            }
            if (string.IsNullOrEmpty(eFacturaParams.ServidorServicioNombre))
            {
                eFacturaResultado.MensajeError = "Se requiere el nombre del servicio.";
                eFacturaResultado.OK = false;
                return eFacturaResultado;
            }
            if (string.IsNullOrEmpty(eFacturaParams.Instruccion))
            {
                eFacturaResultado.MensajeError = "Instrucción de envío inválida.";
                eFacturaResultado.OK = false;
                return eFacturaResultado;
            }
            // For server srv01 and service PrintSvc, the client connects to the pipe
            // \\srv01\pipe\PrintSvc.
            string nombrePipe = eFacturaParams.ServidorServicioNombre;
            try
            {
                using NamedPipeClientStream pipeCliente = new NamedPipeClientStream(eFacturaParams.ServidorServicio, nombrePipe, PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.None);
                try
                {
                    // Waits at most 2000 ms for the server end of the pipe. A timeout or an access
                    // failure is turned into an OK false result that names both the server and the
                    // service.
                    pipeCliente.Connect(2000);
                }
                catch (Exception)
                {
                    eFacturaResultado.MensajeError = $"No se pudo conectar con el servicio '{eFacturaParams.ServidorServicioNombre}' en '{eFacturaParams.ServidorServicio}'. Compruebe que tiene acceso y está correctamente instalado y configurado el servício en el servidor";
                    eFacturaResultado.OK = false;
                    return eFacturaResultado;
                }
                // Disposing the StreamWriter also disposes the pipe stream, so the Close call
                // after this block finds the pipe already closed.
                using (StreamWriter escritor = new StreamWriter(pipeCliente))
                {
                    // WriteLine ends the instruction with a newline. Flush pushes the text into
                    // the pipe before the writer is disposed.
                    escritor.WriteLine(eFacturaParams.Instruccion);
                    escritor.Flush();
                }
                pipeCliente.Close();
                eFacturaResultado.MensajeError = "";
                // OK true only means the line was written; no reply is read, even though the pipe
                // was opened InOut.
                eFacturaResultado.OK = true;
            }
            catch (Exception ex)
            {
                // Any failure after connecting is reported with its message and OK false, so this
                // helper does not throw for pipe errors.
                eFacturaResultado.MensajeError = ex.Message;
                eFacturaResultado.OK = false;
            }
            return eFacturaResultado;
        }
        }
    public class EFacturaResultado
    {
        /// <summary>
        /// Resultado de la operación, true o false
        /// </summary>
        public bool OK { get; set; }
        /// <summary>
        /// Mensaje de error en caso de ocurrir un problema.
        /// </summary>
        public string MensajeError { get; set; }
        /// <summary>
        /// Mensaje informativo e.g. frecuencia
        /// </summary>
        public string Mensaje { get; set; }
    }
    /// <summary>
    /// Copy of the certificate fields, detached from the X509Certificate2 object.
    /// </summary>
    public class StoredCertificate
    {
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public string SerialNumber { get; set; }
        public string Name { get; set; }
    }

    public class StoredCertificateListResultado
    {
        public bool OK { get; set; }
        public string MensajeError { get; set; }
        public List<StoredCertificate> StoredCertificates { get; set; }
    }

}
