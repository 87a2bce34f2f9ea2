/*
 * Serves files and version data to a point-of-sale client. Images are scaled to fit a frame and
 * returned as base64, or as an empty string when the client's MD5 already matches. PDFs are
 * returned as a stream or as base64 once they are shown to lie inside a configured folder and can
 * be read, waiting for a file still being written if needed. The update zip can be returned whole.
 * Version strings come from the executable inside that zip, the running assembly and the database.
 * Configuration values are read per call through a Connection named "TPV".
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace ApiObjects
{
    /// <summary>
    /// Holds only the injected options. Every configuration lookup opens its own Connection, so
    /// calls share no state.
    /// </summary>
    class TPV
    {
        private readonly IConfiguration _iconfiguration;
        private readonly IOptions<DatabaseOptions> _dbOptions;

        public string PDFFileName { get; set; } = "";

        public TPV(IConfiguration iconfiguration, IOptions<DatabaseOptions> dbOptions)
        {
            _iconfiguration = iconfiguration;
            _dbOptions = dbOptions;
        }

        /// <summary>
        /// Checks run in this order: an empty path returns "", then the frame size, then the
        /// extension, then the folder and file existence. The image is loaded only after all pass.
        /// An empty result also means the client's MD5 matched.
        /// </summary>
        public async Task<string> GetImageBase64(GetImage imageParams)
        {
            try
            {
                int lnMaxAncho = imageParams.MaxWidth;
                int lnMaxAlto = imageParams.MaxHeight;

                int lnAlto = 0;
                int lnAncho = 0;
                Bitmap lImage = null;

                if (string.IsNullOrEmpty(imageParams.Path))
                {
                    return "";
                }

                if (imageParams.MaxHeight <= 0 || imageParams.MaxWidth <= 0)
                {
                    throw new Exception("El tamaño del marco de imagen es incorrecto.");
                }

                if (!EsImagen(Path.GetExtension(imageParams.Path)))
                {
                    throw new Exception("El fichero solicitado no es una imagen.");
                }

                if (!EnCarpeta(imageParams.Path, "PATHIMAGENES") || !File.Exists(imageParams.Path))
                {
                    throw new Exception(string.Format("No se puede acceder al fichero {0}", imageParams.Path));
                }

                await Task.Run(() => lImage = (Bitmap)System.Drawing.Image.FromFile(imageParams.Path, true));

                lnAlto = lImage.Height;
                lnAncho = lImage.Width;

                // Ajustamos la imagen al marco sin deformarla
                double lnEscala = Math.Min(1, Math.Min((double)lnMaxAncho / lnAncho, (double)lnMaxAlto / lnAlto));
                // The scale never exceeds 1, so images are only shrunk and the aspect ratio is
                // kept. For a 400x400 frame, 800x600 gives min(1, 0.5, 0.667) = 0.5, so 400x300,
                // while 100x50 stays as it is. Max keeps at least one pixel: 5000x1 in 100x100
                // gives height 0.02, which becomes 1.
                lnAncho = Math.Max(1, (int)(lnAncho * lnEscala));
                lnAlto = Math.Max(1, (int)(lnAlto * lnEscala));

                // Disposing the source bitmap at the end of this block releases the lock that
                // Image.FromFile keeps on the file.
                using (lImage)
                using (Bitmap bmpAux = new Bitmap(lnAncho, lnAlto))
                {
                    using Graphics newG = Graphics.FromImage(bmpAux);

                    newG.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    newG.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    newG.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    newG.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

                    newG.DrawImage(lImage, 0, 0, lnAncho, lnAlto);
                    newG.Dispose();

                    using (var m = new MemoryStream())
                    {
                        // The output is always PNG, whatever the source format, so the base64 and
                        // its hash depend on the re-encoded pixels.
                        bmpAux.Save(m, System.Drawing.Imaging.ImageFormat.Png);

                        byte[] imageBytes = m.ToArray();
                        string returnImage = System.Convert.ToBase64String(imageBytes);

                        // The hash covers the UTF-8 bytes of the base64 text, not the raw PNG
                        // bytes. A client must hash the same base64 string it received for a later
                        // request to match.
                        if (!ImagenCambia(returnImage, imageParams.MD5))
                        {
                            return "";
                        }

                        return returnImage;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("No ha sido posible obtener la imagen: {0}", ex.Message));
            }
        }


        /// <summary>
        /// ValidaPDF is used for its checks and its wait. Its bytes are discarded and the file is
        /// opened again as a read-only shared stream, which the caller must dispose.
        /// </summary>
        public async Task<Stream> GetPDFFile(GetPDF PDFParams)
        {
            try
            {
                ValidaPDF(PDFParams);

                Stream stream = null;
                await Task.Run(() => stream = new FileStream(PDFParams.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 4, true));
                return stream;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("No ha sido posible obtener el fichero: {0}", ex.Message));
            }
        }

        public async Task<string> GetPDFFileBase64(GetPDF PDFParams)
        {
            try
            {
               byte[] file = null;
               // ValidaPDF, with its possible wait of up to 300 seconds, runs on a pool thread.
               // The whole file is then encoded as base64 in memory.
               await Task.Run(() => file = ValidaPDF(PDFParams));
               return System.Convert.ToBase64String(file);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("No ha sido posible obtener el fichero: {0}", ex.Message));
            }
        }

        /// <summary>
        /// GetTPVFileName throws when the setting, folder or zip is missing, so reaching the read
        /// means the zip existed. An empty file is reported as not found.
        /// </summary>
        public async Task<byte[]> GetRelease()
        {
            try
            {

                byte[] finalResult = null;

                string path = GetTPVFileName();

                await Task.Run(() => 
                finalResult = System.IO.File.ReadAllBytes(path));
                
                if (finalResult == null || (!finalResult.Any()))
                {
                  throw new Exception("No se ha encontrado el fichero.");
                }

                return finalResult;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error al obtener el fichero: {0}", ex.Message));
            }
        }

        public string Version()
        {
           return GetTPVVersion();
        }

        public string VersionAPI()
        {
            // Reports the version of the assembly containing this code, independent of the
            // database and the zip.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public string VersionDB()
        {
            return GetDBVersion();
        }

        /// <summary>
        /// The license check runs only when the configuration flag is present and equals ON after
        /// trimming, ignoring case. Any failure from CheckModulo is replaced by one explanatory
        /// message.
        /// </summary>
        public void ValidaModulos(Licencia Lic)
        {
            Connection oConn = null;

            try
            {
                oConn = new Connection("TPV", _dbOptions);
                string usarImacash = oConn.GetValue("SELECT Valor FROM Lornevan_Configuracion WHERE Parametro='TPV_USAR_IMACASH' AND IdDelegacion=-1")?.ToString();

                if (!String.IsNullOrEmpty(usarImacash))
                {
                    if (string.Equals(usarImacash.Trim(), "ON", System.StringComparison.OrdinalIgnoreCase))
                    {

                        try
                        {
                            Lic.CheckModulo("IMACASH");
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Tiene activo el parámetro TPV_USAR_IMACASH y el módulo no se encuentra asignado a la licencia. Regularice la licencia o deshabilite el parámetro.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                oConn = null;
            }
        }


      private byte[] ValidaPDF(GetPDF PDFParams)
      {
         // Ponemos un límite de 5 minutos de espera como máximo
         PDFParams.SegundosEspera = PDFParams.SegundosEspera < 0 ? 0 : PDFParams.SegundosEspera > 300 ? 300 : PDFParams.SegundosEspera;

         // The extension must match exactly, case included, so a name ending in ".PDF" is
         // rejected.
         if (System.IO.Path.GetExtension(PDFParams.Path) != ".pdf")
         {
            throw new Exception("El fichero solicitado no es un fichero pdf.");
         }

         if (!EnCarpeta(PDFParams.Path, "PATHFICHEROS"))
         {
            throw new Exception(string.Format("No se puede acceder al fichero {0}", PDFParams.Path));
         }

         // Si tiene tiempo de espera y el fichero no existe 
         // esperamos por si el pc lento no ha podido suspender operación
         // y exportar el fichero
         byte[] file = null;

         // The first read attempt happens without waiting. GetByteFile returns null rather than
         // throwing when the file cannot be opened yet.
         if (System.IO.File.Exists(PDFParams.Path))
         {
            file = GetByteFile(PDFParams);
         }

         // Cuando está siendo exportado el fichero no nos deja hacer una lectura binaria (File.Exits sí) por tanto ponemos un timer y cogemos el que primero este disponible
         // o que cumpla el tiempo máximo de espera;
                                   
         if (PDFParams.SegundosEspera > 0 && file == null)
         {
            // Retries continuously, with no pause between attempts, until a read succeeds or the
            // clamped number of seconds elapses. A value of 0 skips waiting entirely.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            
            while (sw.Elapsed < TimeSpan.FromSeconds(PDFParams.SegundosEspera))
            {               
               if (File.Exists(PDFParams.Path))
               { 
                   file = GetByteFile(PDFParams);

                   if (file != null)
                   {
                     break;
                   }
               }
            }

            sw.Stop();
         }

         // A timeout, a missing file and an unreadable file all produce the same message as the
         // folder check.
         if (file == null)
         {
            throw new Exception(string.Format("No se puede acceder al fichero {0}", PDFParams.Path));
         }

         return file;
      }


      /// <summary>
      /// Extensions are compared after ToLower, so ".JPG" passes while ".jpeg" or ".tif" do not.
      /// </summary>
      static readonly string[] ImageExtensions = { ".jpg", ".bmp", ".gif", ".png" };
        private bool EsImagen(string ext)
        {
            return ImageExtensions.Contains(ext.ToLower());
        }

        private System.Drawing.Imaging.ImageFormat ParseImageFormat(string str)
        {
            return (System.Drawing.Imaging.ImageFormat)typeof(System.Drawing.Imaging.ImageFormat).GetProperty(
                   str,
                   System.Reflection.BindingFlags.IgnoreCase
                 | System.Reflection.BindingFlags.Static
                 | System.Reflection.BindingFlags.Public).GetValue(str, null);
        }

        /// <summary>
        /// Returns false only when the supplied hash equals the computed one, ignoring case. A null
        /// or empty MD5 therefore always counts as changed, and the image is returned.
        /// </summary>
        private bool ImagenCambia(string imagenLocal, string imagenExterna)
        {
            using (MD5 md5Hash = MD5.Create())
            {
                string hashImagenLocal = GetMd5Hash(md5Hash, imagenLocal);
                StringComparer comparer = StringComparer.OrdinalIgnoreCase;

                if (comparer.Compare(imagenExterna, hashImagenLocal) == 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// MD5 always yields 16 bytes, written as 32 lowercase hex characters, for example "00" for
        /// a zero byte.
        /// </summary>
        private string GetMd5Hash(MD5 md5Hash, string input)
        {
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

            StringBuilder sBuilder = new StringBuilder();

            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            return sBuilder.ToString();
        }


        /// <summary>
        /// Asking for read-write access makes the open fail while another process holds the file
        /// without sharing write access. Any such failure returns null, which is how ValidaPDF
        /// tells that a file is still being written.
        /// </summary>
        private byte[] GetByteFile(GetPDF PDFParams)
        {
            try
            {
                using (var stream = new System.IO.FileStream(PDFParams.Path, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite))
                {
                   using (System.IO.BinaryReader br = new System.IO.BinaryReader(stream))
                   {                                           
                     return br.ReadBytes((int)stream.Length);
                   }
                }
            }
            catch (Exception)
            { 
              // No hacemos nada   
              return null;
            }          
        }

        /// <summary>
        /// Both paths are made absolute and compared. With folder C:\Files, C:\Files\a\b.pdf gives
        /// "a\b.pdf" and is accepted; C:\Other\x.pdf gives "..\Other\x.pdf" and is rejected; a path
        /// on another drive stays rooted and is rejected. A missing setting rejects everything.
        /// </summary>
        private bool EnCarpeta(string path, string parametro)
        {
            // El fichero debe estar dentro de la carpeta del parámetro
            string carpeta = new Connection("TPV", _dbOptions).GetValue($"SELECT Valor FROM Lornevan_Configuracion WHERE Parametro='{parametro}' AND IdDelegacion=-1")?.ToString();

            if (string.IsNullOrEmpty(carpeta))
            {
                return false;
            }

            string relativa = Path.GetRelativePath(Path.GetFullPath(carpeta), Path.GetFullPath(path));
            return !Path.IsPathRooted(relativa) && relativa != ".." && !relativa.StartsWith(".." + Path.DirectorySeparatorChar);
        }

        private string GetDBVersion()
        {
            Connection oConn = null;

            try
            {
                oConn = new Connection("TPV", _dbOptions);

                // Returns VERSION joined by a dot to HotfixPosterior from the latest hotfix run
                // for that version, by IdEjecucion. For example, version x with latest hotfix y
                // gives "x.y". Without a matching hotfix, VERSION alone is returned, and an absent
                // VERSION gives "".
                object oExec = oConn.GetValue(@";WITH Ver AS (
	                                                SELECT Valor FROM lornevan_configuracion WHERE parametro = 'VERSION'
                                                ), Hotfix AS (
	                                                SELECT TOP 1 Version + '.' + HotfixPosterior AS Hot 
	                                                FROM Actualizador_Hotfixes H
		                                                INNER JOIN ver V ON H.Version = V.Valor
	                                                ORDER BY IdEjecucion DESC
                                                ), Final AS (
	                                                SELECT Hot, NULL AS Ver FROM Hotfix H
		                                                UNION ALL
	                                                SELECT NULL, Valor FROM Ver WHERE NOT EXISTS (SELECT 1 FROM Hotfix)
                                                )SELECT ISNULL(Hot, Ver) FROM Final
                                                ");

                return oExec == null ? "" : oExec.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception("Error recuperando versión de la base de datos: " + ex.Message);
            }
            finally
            {
                oConn = null;
            }
        }

        private string GetTPVVersion()
        {
            try
            {
                // Cogemos la ruta del fichero donde tengo configurado las actualizaciones
                string path = GetTPVFileName();
                // A GUID in the name gives each call its own extraction target, so concurrent
                // calls in the same folder do not collide.
                string update = Path.Combine(Path.GetDirectoryName(path), $"AhoraTPV_{Guid.NewGuid():N}.exe");
                // Eliminamos fichero si existe
                if (System.IO.File.Exists(update))
                {
                    System.IO.File.Delete(update);
                }

                // Abrimos el zip en modo de lectura y lo extremos para recoger el fichero exe
                using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Read))
                {
                    // A missing entry makes the extraction throw, and that surfaces as a version
                    // error.
                    System.IO.Compression.ZipArchiveEntry exe = archive.GetEntry("AhoraTPV.exe");
                    System.IO.Compression.ZipFileExtensions.ExtractToFile(exe, update);

                    // All four product version parts are read from the extracted executable's file
                    // version resource, joined as major.minor.build.private.
                    string versionPublicacion =
                        $"{System.Diagnostics.FileVersionInfo.GetVersionInfo(update).ProductMajorPart}" +
                        $".{System.Diagnostics.FileVersionInfo.GetVersionInfo(update).ProductMinorPart}" +
                        $".{System.Diagnostics.FileVersionInfo.GetVersionInfo(update).ProductBuildPart}" +
                        $".{System.Diagnostics.FileVersionInfo.GetVersionInfo(update).ProductPrivatePart}";

                    // Eliminamos el fichero extraido
                    System.IO.File.Delete(update);

                    return versionPublicacion;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error recuperando versión de la TPV: " + ex.Message);
            }

        }

        /// <summary>
        /// The zip is expected at the configured update folder plus TPV. Each missing piece is
        /// reported separately, prefixed with the same text.
        /// </summary>
        private string GetTPVFileName()
        {
            try
            {
                string pathUpdate = GetTPVUpdatePath();

                if (string.IsNullOrEmpty(pathUpdate))
                {
                    throw new Exception("parámetro PATHACTUALIZACION no establecido.");
                }

                if (!Directory.Exists((Path.Combine(pathUpdate, "TPV"))))
                {
                    throw new ArgumentException(string.Format("No existe la carpeta del fichero de actualización {0}.", Path.Combine(pathUpdate, "TPV")));
                }

                if (!File.Exists(Path.Combine(pathUpdate, "TPV", "AhoraTPV.zip")))
                {
                    throw new ArgumentException(string.Format("No existe el fichero de actualización {0}.", Path.Combine(pathUpdate, "TPV", "AhoraTPV.zip")));
                }

                return Path.Combine(pathUpdate, "TPV", "AhoraTPV.zip");
            }
            catch (Exception ex)
            {
                throw new Exception("Error recuperando fichero: " + ex.Message);
            }
        }
                
        private string GetTPVUpdatePath()
        {
            Connection oConn = null;

            try
            {
                oConn = new Connection("TPV", _dbOptions);
                // The setting is read for IdDelegacion -1. A null or empty value throws instead of
                // returning an empty path.
                string tpvUpdatePath = oConn.GetValue("SELECT Valor FROM Lornevan_Configuracion WHERE Parametro='PATHACTUALIZACION' AND IdDelegacion=-1")?.ToString();

                if (string.IsNullOrEmpty(tpvUpdatePath))
                {
                    throw new Exception("parámetro PATHACTUALIZACION no establecido.");
                }

                return tpvUpdatePath;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                oConn = null;
            }
        }

    }

    /// <summary>
    /// MD5 is optional and holds the client's hash of a previously received base64 image, letting
    /// the server return an empty string when nothing changed.
    /// </summary>
    public class GetImage
    {
        [Required]
        public string Path;
        [Required]
        public int MaxWidth;
        [Required]
        public int MaxHeight;
        public string MD5;
    }

    /// <summary>
    /// SegundosEspera is clamped to 0 through 300 by ValidaPDF, which overwrites this field with
    /// the clamped value.
    /// </summary>
    public class GetPDF
    {
        [Required]
        public string Path;
        [Required]
        public int SegundosEspera;
    }

    public class GetVersion
    {
        [Required]
        public string version;
    }


}
