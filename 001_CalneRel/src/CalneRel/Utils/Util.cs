/*
 * Static helpers for the API that keep no state: a JSON check, base64 file writing, Windows
 * service control and lookup through ServiceController and WMI, a free TCP port search, recursive
 * folder delete and copy, and merging of XML configuration files. The two-argument ServiceStop
 * kills processes by name when the one-argument ServiceStop times out. XMLMerge loads both files
 * and hands their root elements to the recursive XMLMergeNode before saving the target.
 */
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text;
using System.Xml;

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
            // The bracket test rejects bare scalars such as 42 or true, which JToken.Parse would
            // accept, and avoids an exception for plain text; "{]" matches neither pair and fails
            // here too.
            if (!(cadena.StartsWith("{") && cadena.EndsWith("}")) && !(cadena.StartsWith("[") && cadena.EndsWith("]")))
            {
                return false;
            }
            try
            {
                // The parsed token is discarded and only whether parsing throws matters, so "[1,2"
                // gets past the bracket test and returns false in the catch.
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
            // The folder is created before the base64 is decoded, so invalid input throws
            // FormatException after the folder already exists; a file of the same name is
            // overwritten.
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
            // Any other status, such as StartPending or Paused, gives false.
            return service.Status == ServiceControllerStatus.Running;
        }

        public static void ServiceStart(string serviceName)
        {
            using ServiceController service = new ServiceController(serviceName);
            if (service.Status != ServiceControllerStatus.Running)
            {
                service.Start();
                // WaitForStatus throws System.ServiceProcess.TimeoutException if Running is not
                // reached within 30 seconds; the Stop branch below does the same, and the
                // two-argument ServiceStop catches that case.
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

        /// <summary>
        /// Para el servicio; si no llega a pararse, termina sus procesos por nombre.
        /// </summary>
        public static void ServiceStop(string serviceName, string processName)
        {
            try
            {
                ServiceStop(serviceName);
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                // Only the timeout leads here, and any other error from ServiceStop propagates.
                // Kill(true) also ends child processes, WaitForExit blocks until each one is gone,
                // and no matching process means nothing is done.
                foreach (Process process in Process.GetProcessesByName(processName))
                {
                    process.Kill(true);
                    process.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Indica si el servicio de Windows existe en el equipo.
        /// </summary>
        public static bool ServiceExists(string serviceName, string machineName)
        {
            // The match is on ServiceName, not the display name, and ignores case.
            return ServiceController.GetServices(machineName).Any(s => s.ServiceName.Equals(serviceName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Carpeta del ejecutable del servicio de Windows.
        /// </summary>
        public static string ServicePath(string serviceName)
        {
            using ManagementObject wmiService = new ManagementObject(new ManagementPath("Win32_Service.Name='" + serviceName + "'"));
            // PathName is the service command line, possibly quoted and followed by arguments:
            // "C:\App\svc.exe" -run becomes C:\App\svc.exe, and its folder C:\App is returned.
            string exePath = (wmiService["PathName"] as string ?? "").Trim();
            if (exePath.StartsWith("\""))
            {
                exePath = exePath.Substring(1, exePath.IndexOf('"', 1) - 1);
            }
            return Path.GetDirectoryName(exePath);
        }

        /// <summary>
        /// Proceso del servicio de Windows: -1 si no se puede obtener, 0 si no está arrancado.
        /// </summary>
        public static int ServiceProcessId(string serviceName)
        {
            try
            {
                using ManagementObject wmiService = new ManagementObject(new ManagementPath("Win32_Service.Name='" + serviceName + "'"));
                // WMI reports ProcessId 0 for a stopped service; a service WMI cannot find, or any
                // other failure, lands in the catch and gives -1.
                return Convert.ToInt32(wmiService["ProcessId"]);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Primer puerto TCP libre a partir del indicado.
        /// </summary>
        public static int GetAvailablePort(int startingPort)
        {
            // Only active TCP listeners count, read once as a snapshot: with listeners on 5000 and
            // 5001, a start of 5000 gives 5002. The port is known to be free only at the moment of
            // the check.
            var usedPorts = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(e => e.Port).ToHashSet();
            int port = startingPort;
            while (usedPorts.Contains(port))
            {
                port++;
            }
            return port;
        }

        /// <summary>
        /// Borra la carpeta con todo su contenido, si existe.
        /// </summary>
        public static void DeleteFolder(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Copia la carpeta con sus subcarpetas, salvo las carpetas y ficheros exceptuados (por nombre).
        /// </summary>
        public static void CopyFolder(string sourcePath, string destinationPath, List<string> exceptFolders, List<string> exceptFiles, bool overwrite)
        {
            // Exceptions apply by name at every depth, so excepting logs skips any subfolder
            // called logs, and null lists except nothing. With overwrite false, File.Copy throws
            // IOException when the destination file exists.
            Directory.CreateDirectory(destinationPath);
            foreach (string file in Directory.GetFiles(sourcePath))
            {
                string name = Path.GetFileName(file);
                if (exceptFiles != null && exceptFiles.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                File.Copy(file, Path.Combine(destinationPath, name), overwrite);
            }
            foreach (string folder in Directory.GetDirectories(sourcePath))
            {
                string name = Path.GetFileName(folder);
                if (exceptFolders != null && exceptFolders.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                CopyFolder(folder, Path.Combine(destinationPath, name), exceptFolders, exceptFiles, overwrite);
            }
        }

        /// <summary>
        /// Añade al XML de configuración los elementos del nuevo que no tiene, conservando sus valores.
        /// </summary>
        public static void XMLMerge(string targetConfig, string newConfig)
        {
            // A missing new file leaves the target as it is, and a missing target becomes a plain
            // copy of the new file.
            if (!File.Exists(newConfig))
            {
                return;
            }
            if (!File.Exists(targetConfig))
            {
                File.Copy(newConfig, targetConfig);
                return;
            }
            XmlDocument target = new XmlDocument();
            target.Load(targetConfig);
            XmlDocument source = new XmlDocument();
            source.Load(newConfig);
            // Root element names are not compared; the new root's children are merged under the
            // target root.
            XMLMergeNode(target, target.DocumentElement, source.DocumentElement);
            target.Save(targetConfig);
        }

        private static void XMLMergeNode(XmlDocument target, XmlElement targetNode, XmlElement sourceNode)
        {
            foreach (XmlElement sourceChild in sourceNode.ChildNodes.OfType<XmlElement>())
            {
                // Elements match by tag name plus the joined key and name attributes, so <add
                // key="Timeout"/> finds the target's add with that key. An element with neither
                // attribute matches the first target element with the same tag.
                string key = sourceChild.GetAttribute("key") + sourceChild.GetAttribute("name");
                XmlElement targetChild = targetNode.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == sourceChild.Name && e.GetAttribute("key") + e.GetAttribute("name") == key);
                if (targetChild == null)
                {
                    // ImportNode copies the node into the target document, which AppendChild
                    // requires, and the copy carries the new file's values.
                    targetNode.AppendChild(target.ImportNode(sourceChild, true));
                }
                else
                {
                    // A matched element keeps its own attributes and text; only the child elements
                    // it lacks are added further down.
                    XMLMergeNode(target, targetChild, sourceChild);
                }
            }
        }
    }
}
