/*
 * Finds an article's image file through the database and hands it back either as Base64 PNG text
 * or as a checked file path. GetImageBase64 sends the article code as XML to
 * "pB2B_Articulo_Imagen" and validates the returned path's extension and existence. It then loads
 * the file on a worker thread, redraws it into a new bitmap and encodes that as PNG. RutaFoto
 * reads the main photo of an article or family by SQL and joins it to the PATHIMAGENES parameter.
 * Every failure is reported as an exception with a Spanish message.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Xml;

namespace ApiObjects
{
    /// <summary>
    /// Gestión de artículos.
    /// </summary>
    internal class Articulo
    {
        /// <summary>
        /// Extensiones de imagen
        /// </summary>
        private static readonly string[] ImageExtensions = new[] { ".jpg", ".bmp", ".gif", ".png" };

        private readonly IConfiguration _iconfiguration;
        private readonly IOptions<DatabaseOptions> _dbOptions;

        public Articulo(IConfiguration iconfiguration, IOptions<DatabaseOptions> dbOptions)
        {
            _iconfiguration = iconfiguration;
            _dbOptions = dbOptions;
        }

        /// <summary>
        /// Devuelve la imagen de un artículo en formato Base64.
        /// </summary>
        /// <param name="articulo">Código de artículo.</param>
        /// <returns></returns>
        public async Task<string> GetImageBase64(string? articulo)
        {
            Image? lImage=null;
            string pathImagen = string.Empty;

            try
            {
                //Recuperar Artículo e información de la imagen.
                XmlDocument xmlArticulo = new XmlDocument();
                // The code is escaped with SecurityElement.Escape so XML characters cannot break
                // the document, e.g. "A&B" becomes "A&amp;B". A null code formats DBNull.Value,
                // which gives an empty IdArticulo element.
                xmlArticulo.LoadXml(string.Format("<Articulo><IdArticulo>{0}</IdArticulo></Articulo>", articulo is not null ? System.Security.SecurityElement.Escape(articulo) : DBNull.Value));
                Connection _Connection = new Connection("API", _dbOptions);
                // The returned document is searched for a PathImagen element; when there are
                // several, only the first is used.
                XmlDocument xmlImagen = _Connection.ExecProc("pB2B_Articulo_Imagen", xmlArticulo);

                //Comprobaciones de acceso.
                if (xmlImagen == null || xmlImagen.GetElementsByTagName("PathImagen").Count == 0)
                {
                    throw new Exception($"El artículo no tiene imagen asociada.");
                }
                pathImagen = xmlImagen.GetElementsByTagName("PathImagen")[0].InnerText;

                //Comprobaciones de formato fichero imagen.
                if (!EsImagen(Path.GetExtension(pathImagen)))
                {
                    // Only the extensions in ImageExtensions pass, compared in lower case.
                    throw new Exception($"El fichero solicitado no es una imagen.");
                }

                //Comprobar permisos de acceso.
                if (!File.Exists(pathImagen))
                {
                    // File.Exists also returns false when the process lacks permission to read the
                    // file, so both cases end here.
                    throw new Exception($"No se puede acceder al fichero {pathImagen}");
                }

                //Obtener imagen en un Thread
                await Task.Run(()=> lImage = (Bitmap?)Image.FromFile(pathImagen, true));
                // The loaded image and its copy are disposed when the block ends; Image.FromFile
                // keeps the file open until its Image is disposed.
                using (lImage)
                using (Bitmap? bmImagen = new Bitmap(lImage.Width, lImage.Height))
                {
                    using (Graphics grImagen = Graphics.FromImage(bmImagen))
                    {
                        // The drawing settings apply to copying the image at its own size onto a
                        // new bitmap, which gives a copy that no longer depends on the source
                        // file.
                        grImagen.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        grImagen.SmoothingMode = SmoothingMode.HighQuality;
                        grImagen.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        grImagen.CompositingQuality = CompositingQuality.HighQuality;
                        grImagen.DrawImage(
                         lImage,
                         0,
                         0,
                         lImage.Width,
                         lImage.Height);
                    }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The output is always PNG, whatever the source format; for example a .jpg
                        // file comes back as PNG Base64.
                        bmImagen.Save(ms, ImageFormat.Png);
                        byte[] byteImagen = ms.ToArray();
                        // GetLowerBound(0) of an ordinary byte array is 0, so the whole array is
                        // encoded.
                        return Convert.ToBase64String(byteImagen,
                                                  byteImagen.GetLowerBound(0),
                                                  byteImagen.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                // The message of the checks above, such as the missing-image or non-image text, is
                // kept after the prefix.
                throw new Exception($"No ha sido posible obtener la imagen: {ex.Message}");
            }
        }

        /// <summary>
        /// Recupera la foto principal del artículo.
        /// </summary>
        public string RutaFoto(string Id)
        {
            Connection? _Conexion = null;
            try
            {
                // This connection is built from the options alone, without a name.
                _Conexion = new Connection(_dbOptions);

                // Single quotes in Id are doubled for the SQL literals, e.g. O'X becomes O''X. The
                // same Id is matched both as an article and as a family main photo, and UNION
                // merges the two results.
                DataSet dsFoto = _Conexion.GetDataSet($";SELECT A.NombreFichero, P.Valor AS PathImagenes " +
                                                                $"FROM vImagenes_Articulos A\r\n\t                                                                OUTER APPLY dbo.funTblValorParametro('PATHIMAGENES') AS P\r\n                                                                WHERE A.Idarticulo = '{Id?.Replace("'", "''")}' AND A.Principal = 1\r\n\t          " +
                                                                $"                                                      UNION\r\n                                                                SELECT AF.NombreFichero, P.Valor AS PathImagenes " +
                                                                $"FROM vImagenes_Articulos_Familia AF\r\n\t                                                                OUTER APPLY dbo.funTblValorParametro('PATHIMAGENES') AS P\r\n                                                                WHERE AF.IdFamilia = '{Id?.Replace("'", "''")}' AND AF.Principal = 1", CommandType.Text, null, null, null);

                if (dsFoto.Tables.Count == 0 || dsFoto.Tables[0].Rows.Count == 0)
                    throw new Exception("Artículo o familia inexistente o sin foto asociada");

                // Only the first row of the union is used, and the query sets no ORDER BY.
                DataRow drFoto = dsFoto.Tables[0].Rows[0];

                // A DBNull column yields an empty string here, which the next two checks catch.
                string PathImagenes = drFoto["PathImagenes"].ToString();
                string NombreFichero = drFoto["NombreFichero"].ToString();

                if (string.IsNullOrEmpty(PathImagenes))
                    throw new Exception("Parámetro PATHIMAGENES no establecido. No se pueden recueperar las fotos de familias y artículos");

                if (string.IsNullOrEmpty(NombreFichero))
                    throw new Exception("No hay asociada ninguna foto principal");

                // The stored file name is joined to the folder from the PATHIMAGENES parameter.
                string PathFoto = Path.Combine(PathImagenes, NombreFichero);

                if (!File.Exists(PathFoto))
                    throw new Exception("No se puede acceder al fichero de la foto o el fichero no existe");

                // The method returns only a path that existed when it was checked.
                return PathFoto;
            }
            catch (Exception ex)
            {
                // Exceptions reach the caller unchanged in type and message.
                throw ex;
            }
            finally
            {
                _Conexion = null;
            }
        }

        /// <summary>
        /// Obtiene datos de la imagen del artículo.
        /// </summary>
        /// <param name="IdArticulo"></param>
        private void ObtenerImagen(string IdArticulo)
        {
            DataSet dsDatos = null;
            try
            {
                Connection? _Conexion = new Connection("Articulo", _dbOptions);
                dsDatos = _Conexion.GetDataSet("RenraviaAPI_Imagenes", CommandType.StoredProcedure, null, null, null);

                _Conexion = null;
            }
            catch (Exception ex)
            {
                // Failures are rethrown with an article-specific prefix and the original message.
                throw new Exception("Error obteniendo datos del artículo: " + ex.Message);
            }
        }

        /// <summary>
        /// Comprueba si el fichero ext es una imagen
        /// </summary>
        /// <param name="ext">Extensión del fichero.</param>
        /// <returns></returns>
        private bool EsImagen(string ext)
        {
            // Path.GetExtension includes the dot and is lower-cased here, so ".JPG" passes.
            // ".jpeg", ".tif" and a name without an extension do not.
            return ImageExtensions.Contains(ext.ToLower());
        }
    }
}
