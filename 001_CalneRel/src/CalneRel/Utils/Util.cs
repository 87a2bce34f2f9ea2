using Newtonsoft.Json.Linq;
using System.ServiceProcess;
using System.Text;

namespace ApiUtilities
{
    /// <summary>
    /// Utilidades comunes del api.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Indica si la cadena es un objeto o una lista JSON.
        /// </summary>
        public static bool IsJson(string cadena)
        {
            if (string.IsNullOrWhiteSpace(cadena))
            {
                return false;
            }
            cadena = cadena.Trim();
            if (!(cadena.StartsWith("{") && cadena.EndsWith("}")) && !(cadena.StartsWith("[") && cadena.EndsWith("]")))
            {
                return false;
            }
            try
            {
                JToken.Parse(cadena);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Guarda en la carpeta el fichero recibido en base64.
        /// </summary>
        public static void SaveFile(string base64, string path, string nombreFichero)
        {
            Directory.CreateDirectory(path);
            File.WriteAllBytes(Path.Combine(path, nombreFichero), Convert.FromBase64String(base64));
        }

        public static string Base64Encode(string cadena)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(cadena));
        }

        /// <summary>
        /// Indica si el servicio de Windows está arrancado.
        /// </summary>
        public static bool ServiceRunning(string serviceName)
        {
            using ServiceController service = new ServiceController(serviceName);
            return service.Status == ServiceControllerStatus.Running;
        }

        public static void ServiceStart(string serviceName)
        {
            using ServiceController service = new ServiceController(serviceName);
            if (service.Status != ServiceControllerStatus.Running)
            {
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }

        public static void ServiceStop(string serviceName)
        {
            using ServiceController service = new ServiceController(serviceName);
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }
    }
}
