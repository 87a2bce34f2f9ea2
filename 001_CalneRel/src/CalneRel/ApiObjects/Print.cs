/*
 * Exports reports to files and lists the reports available for a document type, working through
 * the database and a local print service. PrintReportToPDF takes the database route. GetReportFile
 * picks the report, GenerarParametrosXML builds the request XML, and a stored procedure queues the
 * job and returns its id. EstadoImpresion then polls the job status every two seconds, and
 * ComprobarArchivoGenerado waits for a non-empty output file. The last two share one
 * APIEstadoImpresion instance and its single deadline. PrintServicio takes the named-pipe route: a
 * handshake, one JSON request, then a reply whose shape depends on the requested action.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace ApiObjects
{ 
    /// <summary>
    /// Keeps only the injected options. Every database call creates its own Connection under the
    /// "API" name, so no connection survives between public calls.
    /// </summary>
    class Print
    {
        private readonly IConfiguration _iconfiguration;
        /// <summary>
        /// The Database value, upper-cased, also forms part of the pipe name in PrintServicio, so
        /// it selects which service instance is contacted.
        /// </summary>
        private readonly IOptions<DatabaseOptions> _dbOptions;

        /// <summary>
        /// PrintReportToPDF sets this to the path of the exported file, and it keeps that value
        /// after the call returns.
        /// </summary>
        public string ReportName { get; set; } = "";
        public string Objeto { get; set; } = "";        

        public Print(IConfiguration iconfiguration, IOptions<DatabaseOptions> dbOptions)
        {
            _iconfiguration = iconfiguration;
            _dbOptions = dbOptions;
        }

      /// <summary>
      /// The whole export in ImprimirDocumentoAPDF runs synchronously on the calling thread,
      /// including its sleeps while polling. Only opening the finished file is awaited. The caller
      /// owns the returned stream and must dispose it. Only the message of any inner failure is
      /// carried into the new exception.
      /// </summary>
      public async Task<Stream> PrintReportToPDF(PrintParams printParams)
      {
         try
         {
            ReportName = ImprimirDocumentoAPDF(printParams);

            Stream stream = null;
               // The stream is opened read-only with FileShare.Read and a 4 KB buffer, so other
               // readers are not blocked. Because useAsync is true, later reads on the stream are
               // asynchronous.
               await Task.Run(() => stream = new FileStream(ReportName, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 4, true));
               return stream;
         }
         catch (Exception ex)
         {
            throw new Exception(string.Format("No ha sido posible imprimir el documento: {0}", ex.Message));
         }
        }


        /// <summary>
        /// The order of messages on the pipe must match the service exactly. The service sends a
        /// token; this side sends the request; the service sends a status string, then an extra
        /// payload chosen by Accion. For CRImprimir nothing follows the status, and the result
        /// carries only OK.
        /// </summary>
        public async Task<CrystalResultadoImpresion> PrintServicio(JSONCrystalReport printParams)
        {
            try
            {
                // A fixed prefix plus the upper-cased database name gives one pipe per database.
                // The same string doubles as the handshake token checked below.
                string nombrePipe = "Ahora Servicio " + _dbOptions.Value.Database.ToUpper();

                using NamedPipeClientStream pipeStream = new NamedPipeClientStream(".", nombrePipe, PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.None);

                //Conectamos con el servidor manager de crystal

                try
                {
                    // Waits at most 2000 ms for the server end. A timeout or absent service is
                    // rethrown with the pipe name, keeping the original as inner exception.
                    pipeStream.Connect(2000);
                }
                catch (Exception ex)
                {
                    throw new Exception("No se pudo conectar con el servicio '" + nombrePipe + "'. Compruebe que tiene correctamente instalado y configurado el servício", ex);
                }


                //conectamos y comprobamos token

                StreamString objS = new(pipeStream);

                // The first message must come from the service before anything is written. Reading
                // it out of order would desynchronise the rest of the exchange.
                string tokenPipe = objS.ReadString(); //recogemos token de seguridad del servidor manager


                // The comparison ignores case on both sides. For example, a service that echoes
                // the pipe name in lower case is still accepted.
                if (tokenPipe.ToLower() != nombrePipe.ToLower())
                {
                    throw new Exception("Error validando token conexión con servicio de impresión. Compruebe la configuración");
                }

                // Una vez comprobado el token enviamos parametros de impresion a manager

                string strJsonreport = JsonConvert.SerializeObject(printParams);
                // The whole JSONCrystalReport, including ReportDocument when set, goes as a single
                // string serialized with default settings.
                objS.WriteString(strJsonreport);

                 // Only the exact string "OK" counts as success; case matters. Any other reply
                 // takes the error branch, where one more string is read as the message.
                 string resultado = objS.ReadString();

                // obtenemos resultado impresion

                CrystalResultadoImpresion retResult = new();

                if (resultado == "OK")
                {
                    retResult.OK = true;

                    // For CRObtenerDatos a second string holding JSON follows. For CRExportar a
                    // byte array follows and is read through a second reader over the same pipe.
                    if (printParams.Accion == JSONCrystalReportAction.CRObtenerDatos)
                    {
                        // Estamos obteniendo datos del crystal en formato json                        

                        retResult.InformacionReport = JsonConvert.DeserializeObject<JSONCrystalReportDocument>(objS.ReadString());

                    }else if (printParams.Accion == JSONCrystalReportAction.CRExportar)
                    {
                        //Estamos exportando el fichero          

                        StreamByteArray objByte = new StreamByteArray(pipeStream);

                        byte[] pdfResult = objByte.ReadByteArray();

                        // The exported bytes are copied into memory and the stream starts at
                        // position 0, so the caller can read it after the pipe is gone.
                        retResult.FicheroExportado = new MemoryStream(pdfResult);
                    }

                }else
                {
                    // se ha producido un error en el servicio de impresión

                    retResult.OK = false;
                    retResult.MensajeError = objS.ReadString();
                } 

                // Closed here on success. The using declaration also disposes the pipe on every
                // exit, including the exception paths where this line is skipped.
                pipeStream.Close();

                return retResult;
            }
            catch (Exception ex)
            {
                // Every failure above, including the connect and token errors, is rethrown with a
                // method prefix and the original kept as inner exception.
                throw new Exception("Error en Print.PrintServicio:" + ex.Message, ex);
            }

        }

        /// <summary>
        /// The XML is whatever DataSet.GetXml produces for the result of GetReports: one element
        /// per listing row, with its Listado and Descrip values as child elements. A null Objeto
        /// matches rows whose Objeto is an empty string.
        /// </summary>
        public XmlDocument GetObjectReports(ListadosParams lisParams)
        {
            try
            {
                XmlDocument xmlReports = new XmlDocument();

                xmlReports.LoadXml(GetReports(lisParams.Objeto).GetXml());

                return xmlReports;
            }
            catch (Exception ex)
            {
                // Only the message of the original error is kept, not the exception itself.
                throw new Exception(string.Format("No ha sido posible obtener la lista de informes disponibles: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Exporta el informe a pdf con los parámetros indicados
        /// </summary>
        /// <param name="pParms">Parámetros para definir el informe</param>
        /// <returns>Ruta del fichero exportado</returns>
        private string ImprimirDocumentoAPDF(PrintParams pParms)
        {
            // Both are declared outside the try so the finally block can close the SQL connection
            // on every path. Status polling below uses separate Connection objects, not cnn.
            Connection oConn = null;
            SqlConnection cnn = null;
            string nombreDocumento = null;

            try
            {
                int nIdImpresion = -1;
                XmlDocument xmlParametros = new XmlDocument();
                XmlDocument XMLResultado = new XmlDocument();

                // The resolved report is written back into pParms so GenerarParametrosXML emits it
                // as Listado. This must happen before that call. It may be an empty string when no
                // default listing exists.
                string lsReportFile = GetReportFile(pParms);
                pParms.Informe = lsReportFile;

                // Zero means "use the default" of 20 seconds. A negative value is left as it is:
                // the deadline is then already past, and the do-while loop below queries the
                // status exactly once.
                if (pParms.SegundosEspera == 0) { pParms.SegundosEspera = 20; }

                GenerarParametrosXML(pParms, xmlParametros);

                oConn = new Connection("API", _dbOptions);
                cnn = oConn.GetConnection();
                oConn.ResetConnectionInfo();
                cnn.Open();

                // The batch declares an XML output variable, runs the procedure and selects that
                // variable. ExecuteScalar therefore receives the procedure's XML result as the
                // first column of the first row.
                string lsSQL = oConn.SetSQLString("DECLARE @oXML XML; EXEC AhoraAPI_ImprimirDocumento @xmlParametros , @oXML OUTPUT; select @oXML;",
                      false, true, false, true);

                using (SqlCommand oCmd = new SqlCommand(lsSQL, cnn))
                {
                    // A timeout of 0 removes the ADO.NET limit, so the procedure may run as long
                    // as it needs.
                    oCmd.CommandTimeout = 0;
                    oCmd.Parameters.AddWithValue("@xmlParametros", xmlParametros.OuterXml);

                    object oExec = oCmd.ExecuteScalar();

                    // A null scalar means the procedure returned nothing. The SQL info message
                    // collected on oConn, if any, becomes the error text.
                    if (oExec != null)
                    {
                        XMLResultado.LoadXml(oExec.ToString());

                        //Errores procedimiento
                        XmlNodeList noduloEstado = XMLResultado.DocumentElement.GetElementsByTagName("Estado");

                        // Only the first Estado element anywhere under the root is checked,
                        // case-insensitively, against ERROR. The message comes from the first
                        // Mensaje element, else the SQL info message, else a fixed placeholder.
                        if (noduloEstado.Count != 0)
                        {
                            if (noduloEstado[0].InnerText.ToUpper() == "ERROR")
                            {
                                XmlNodeList noduloMensaje = XMLResultado.DocumentElement.GetElementsByTagName("Mensaje");

                                throw new Exception(string.Format("Error en el proceso de impresion: {0}",
                                                                    (noduloMensaje.Count != 0
                                                                    ? noduloMensaje[0].InnerText
                                                                    : (string.IsNullOrEmpty(oConn.sqlInfoMessage)
                                                                        ? "(sin definir)"
                                                                        : oConn.sqlInfoMessage))));
                            }
                        }

                        // A missing IdImpresion leaves nIdImpresion at -1, which leads to the "not
                        // generated" error below. A non-numeric value makes int.Parse throw.
                        XmlNodeList noduloIdImpresion = XMLResultado.DocumentElement.GetElementsByTagName("IdImpresion");

                        if (noduloIdImpresion.Count != 0)
                        { nIdImpresion = int.Parse(noduloIdImpresion[0].InnerText); }
                    }
                    else
                    {
                        throw new Exception(string.Format("Error al ejecutar el proceso de exportación del informe{0}",
                              string.IsNullOrEmpty(oConn.sqlInfoMessage)
                              ? "."
                              : ": " + oConn.sqlInfoMessage));
                    }
                }
                if (nIdImpresion != -1)
                {

                    // This object carries the job id, the latest status and the deadline.
                    // horaFinEspera is fixed once here and reused by ComprobarArchivoGenerado, so
                    // polling and the file check share one time budget. For example, with the
                    // default 20 seconds both must finish within 20 seconds of this point.
                    APIEstadoImpresion oResult = new APIEstadoImpresion
                    {
                        IdImpresion = nIdImpresion,
                        IdEstado = -1,
                        conn = oConn,
                        horaFinEspera = DateTime.Now.AddSeconds(pParms.SegundosEspera)
                    };

                    // Reaching any of these states ends polling early. Any other state, including
                    // the initial -1, keeps polling until the deadline.
                    var lstEstadosTerminados = new System.Collections.Generic.List<int> { 2, 4, 5 };

                    do
                    {
                        // The sleep comes before each query, so the first status is read no
                        // earlier than two seconds in. With a 20-second budget that allows at most
                        // about ten queries.
                        Thread.Sleep(2000);
                        // A fresh Connection is created for every poll and stored on the shared
                        // object, because EstadoImpresion reads its connection from there.
                        oResult.conn = new Connection("API", _dbOptions);
                        EstadoImpresion(oResult);

                    } while ((!(DateTime.Now >= oResult.horaFinEspera)) && (!lstEstadosTerminados.Contains(oResult.IdEstado)));

                    // After the loop the last read state decides the outcome. If the deadline
                    // passed without a terminal state, the default branch reports the timeout.
                    switch (oResult.IdEstado)
                    {
                        case 2:

                            // ComprobarArchivoGenerado either returns true or throws, so in this
                            // case the file name is always taken.
                            if (ComprobarArchivoGenerado(oResult))
                            {
                                nombreDocumento = oResult.NombreFichero;
                            }
                            break;

                        case 4:

                            throw new Exception(string.Format("Error de impresión: {0}", oResult.TextoError));

                        case 5:

                            throw new Exception(string.Format("Se ha cancelado la impresión{0}", string.IsNullOrEmpty(oResult.TextoError) ? "" : " " + oResult.TextoError));

                        default:

                            throw new Exception(string.Format("Se ha superado el tiempo de espera de {0} segundos sin obtener respuesta del servicio de impresión." + System.Environment.NewLine, pParms.SegundosEspera.ToString()));
                    }
                }
                else
                {
                    throw new Exception(string.Format("No se ha generado el archivo de exportación del informe{0}",
                                                            string.IsNullOrEmpty(oConn.sqlInfoMessage)
                                                            ? "."
                                                            : ": " + oConn.sqlInfoMessage));
                }

                return nombreDocumento;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Closes the connection opened before the procedure call. The null check covers
                // failures that happen before cnn was assigned.
                cnn?.Close();
                cnn = null;
                oConn = null;
            }
        }

        /// <summary>
        /// Comprueba que el fichero exista y su tamaño sea mayor que 0
        /// </summary>
        /// <param name="o">Objeto de estado de impresión</param>
        /// <returns>true|excepción</returns>
        private bool ComprobarArchivoGenerado(APIEstadoImpresion o)
        {
            // Waits until the file named by the status row exists and has content, or until the
            // shared deadline passes. For example, a file that first appears empty and later grows
            // to a few kilobytes is accepted on the first check after it becomes non-empty.
            FileInfo fichero = null;

            try
            {
                // The length starts at -1, so the loop keeps going until a real positive size is
                // observed.
                long nTamanio = -1;
                bool bExiste = false;
                bool bFinTimeOut = false;

                fichero = new FileInfo(o.NombreFichero);

                //comprueba tamaño de archivo
                do
                {
                    // The first access populates FileInfo. Later iterations only see changes
                    // because of the Refresh call after each one-second sleep.
                    if (fichero.Exists)
                    {
                        bExiste = true;
                        nTamanio = fichero.Length;
                    }

                    // The method sleeps only while the file is missing or empty. If the polling
                    // above already used up the deadline, the loop body runs once and stops.
                    if (nTamanio <= 0)
                    {
                        Thread.Sleep(1000);
                        fichero.Refresh();
                    }

                    bFinTimeOut = DateTime.Now >= o.horaFinEspera;

                } while ((!bFinTimeOut) && (nTamanio <= 0));

                //si no finaliza así: no existe el archivo o no se ha generado el informe
                if (bFinTimeOut && (nTamanio <= 0))
                {
                    throw new Exception(string.Format("Se ha superado el tiempo de espera comprobando el archivo {0}", o.NombreFichero));
                }
                if (!bFinTimeOut)
                {
                    if (!bExiste || nTamanio <= 0)
                    {   //si llegamos hasta aquí es strano
                        throw new Exception(
                              string.Format("El archivo {0} no existe. Compruebe la configuración del parámetro PATHFICHEROS de la base de datos.", o.NombreFichero));
                    }
                }
                // Every path that does not throw returns true, including the case where the
                // deadline and a non-empty file are observed in the same pass.
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                fichero = null;
            }
        }

        /// <summary>
        /// Recoge el estado de una exportación
        /// </summary>
        /// <param name="p">Parámetros para comprobación</param>
        private void EstadoImpresion(APIEstadoImpresion p)
        {
            // Reads the status row of p.IdImpresion through p.conn and writes it into p. The id is
            // an int, so only digits enter the query text. If there are several rows, the last one
            // wins. If there are none, p keeps the state from the previous poll.
            DataSet oEstado = new DataSet();
            DataTable dtEstado = new DataTable();

            try
            {
                string sqlConsultaEstado =
                    string.Format("SELECT S.IdEstado, E.Estado, S.TextoError, S.NombreFichero " +
                                    "FROM ServicioEnvioImpresion S INNER JOIN ServicioEnvioEstado E ON E.IdEstado = S.IdEstado " +
                                    "WHERE S.IdImpresion = {0}", p.IdImpresion.ToString());

                oEstado = p.conn.GetDataSet(sqlConsultaEstado, CommandType.Text, null, null);
                dtEstado = oEstado.Tables[0];

                foreach (DataRow drEstado in dtEstado.Rows)
                {
                    // DBNull.ToString gives an empty string, so null TextoError or NombreFichero
                    // become "". A null IdEstado, however, makes int.Parse throw.
                    p.IdEstado = int.Parse(drEstado["IdEstado"].ToString());
                    p.Estado = drEstado["Estado"].ToString();
                    p.TextoError = drEstado["TextoError"].ToString();
                    p.NombreFichero = drEstado["NombreFichero"].ToString();
                }
            }
            catch (Exception ex)
            {
                // Before rethrowing, the state is reset and the error text is recorded on p. The
                // exception then ends the polling loop in ImprimirDocumentoAPDF through its catch.
                p.IdEstado = -1;
                p.TextoError = ex.Message;
                throw ex;
            }
            finally
            {
                oEstado.Dispose();
                dtEstado.Dispose();
            }
        }

        /// <summary>
        /// Obtiene el fichero de informe a utilizar
        /// </summary>
        /// <param name="pParms">Parámetros de impresión</param>
        /// <returns>Nombre del listado</returns>
        private string GetReportFile(PrintParams pParms)
        {
            Connection oConn = null;

            try
            {
                // An explicit report is returned untouched. A null, empty or whitespace-only value
                // is treated as absent and triggers the lookup of the active listing with the
                // lowest Orden.
                if (string.IsNullOrWhiteSpace(pParms.Informe))
                {
                    //El listado no se ha enviado. Buscamos el que tiene el Listado por defecto
                    if (string.IsNullOrWhiteSpace(pParms.Objeto))
                    {
                        throw new Exception("No se ha establecido el tipo de documento a imprimir.");
                    }

                    //Buscamos listado en el Lornevan_Listados
                    oConn = new Connection("API", _dbOptions);
                    // Single quotes in Objeto are doubled before being placed in the literal. No
                    // matching row gives an empty string rather than an error.
                    object oResult = oConn.GetValue(
                          string.Format("SELECT TOP 1 Listado FROM LORNEVAN_Listados WHERE Objeto = '{0}' AND Activo = 1 ORDER BY Orden", pParms.Objeto.Replace("'", "''")));

                    return oResult == null ? "" : oResult.ToString();
                }
                else { return pParms.Informe; }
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

        /// <summary>
        /// Fills an empty document with one data root, followed by Objeto, then IdDocumento or
        /// Condicion, then Listado. A non-empty Condicion replaces IdDocumento: with Condicion null
        /// and IdDocumento 15 the XML carries IdDocumento 15. Text nodes are escaped by
        /// XmlDocument. The target document must have no root yet.
        /// </summary>
        private void GenerarParametrosXML(PrintParams pParms, XmlDocument xmlIn)
        {
            try
            {
                XmlElement xRoot = xmlIn.CreateElement("data");
                xmlIn.AppendChild(xRoot);

                //Objeto
                XmlElement xObjeto = xmlIn.CreateElement("Objeto");

                XmlText Usr_ValObjeto = xmlIn.CreateTextNode(pParms.Objeto);
                xObjeto.AppendChild(Usr_ValObjeto);
                xRoot.AppendChild(xObjeto);

                if (string.IsNullOrEmpty(pParms.Condicion))
                {
                    //IdDocumento
                    XmlElement xIdObjeto = xmlIn.CreateElement("IdDocumento");

                    XmlText Usr_ValDocumento = xmlIn.CreateTextNode(pParms.IdDocumento.ToString());
                    xIdObjeto.AppendChild(Usr_ValDocumento);
                    xRoot.AppendChild(xIdObjeto);
                }
                else
                {
                    //Condicion
                    XmlElement xCondicion = xmlIn.CreateElement("Condicion");

                    XmlText Usr_ValCondicion = xmlIn.CreateTextNode(pParms.Condicion);
                    xCondicion.AppendChild(Usr_ValCondicion);
                    xRoot.AppendChild(xCondicion);
                }

                //Informe
                XmlElement xInformeParms = xmlIn.CreateElement("Listado");

                XmlText Usr_ValInformeParms = xmlIn.CreateTextNode(pParms.Informe);
                xInformeParms.AppendChild(Usr_ValInformeParms);
                xRoot.AppendChild(xInformeParms);
            }
            catch (Exception ex)            
            {
                throw ex;
            }
        }

        /// <summary>
        /// Obtiene la lista de informes disponbiles
        /// </summary>
        /// <param name="aObjeto">Tipo de documento</param>
        /// <returns>dataset con los informes</returns>
        private DataSet GetReports(string aObjeto)
        {
            Connection oConn = null;

            try
            {
                oConn = new Connection("API", _dbOptions);

                // The default listing comes first, then Orden. GetReportFile orders by Orden
                // alone, so the first row here need not be the report that GetReportFile chooses.
                return oConn.GetDataSet(
                      string.Format("SELECT Listado, Descrip FROM LORNEVAN_Listados WHERE Objeto = '{0}' AND Activo = 1 ORDER BY Listado_Defecto DESC, Orden ASC", (aObjeto ?? "").Replace("'", "''")), CommandType.Text, "Informe", "Informes", null);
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
    /// Mutable status shared by the polling loop, EstadoImpresion and ComprobarArchivoGenerado.
    /// conn is replaced on each poll; the other fields hold the latest row read.
    /// </summary>
    internal class APIEstadoImpresion
    {
        public Connection conn;
        public DateTime horaFinEspera;
        public int IdImpresion;
        public int IdEstado;
        public string Estado;
        public string TextoError;
        public string NombreFichero;
    }

    /// <summary>
    /// Informe is optional and is resolved from Objeto when blank. SegundosEspera 0 becomes 20. A
    /// non-empty Condicion takes precedence over IdDocumento.
    /// </summary>
    public class PrintParams
    {
        [Required]
        public string Objeto;
        public int IdDocumento;
        public string Informe;
        public int SegundosEspera;
        public string Condicion;
    }

    public class ListadosParams
    {
        [Required]
        public string Objeto;
    }

    /// <summary>
    /// Serialized with default settings, so the property names are the JSON keys the service reads.
    /// Renaming one changes the message the service receives.
    /// </summary>
    public class JSONCrystalReport
    {
        public string Fichero { get; set; }

        public int NumeroCopias { get; set; }

        public int PaginalInicial { get; set; }

        public int PaginaFinal { get; set; }

        public bool IntercalarCopias { get; set; }

        public JSONCrystalReportAction Accion { get; set; }

        public JSONCrystalReportDocument ReportDocument { get; set; }
    }

    /// <summary>
    /// Acción que se pide al servicio de impresión (viaja como número)
    /// </summary>
    public enum JSONCrystalReportAction
    {
        /// <summary>
        /// Default serialization sends these as 0, 1 and 2 by position. Inserting or reordering
        /// members changes what the service receives.
        /// </summary>
        CRImprimir,
        CRExportar,
        CRObtenerDatos
    }

    /// <summary>
    /// Received from the service for CRObtenerDatos, and may be sent back inside
    /// JSONCrystalReport.ReportDocument.
    /// </summary>
    public class JSONCrystalReportDocument
    {
        public int PaperOrientation { get; set; }
        public int PaperSize { get; set; }

        public int PaperSource { get; set; }

        public string RecordSelectionFormula { get; set; }

        public string PrinterName { get; set; }

        public List<JSONCrystalReportParametro> Parametros { get; set; }
    }

    public class JSONCrystalReportParametro
    {
        public string Nombre { get; set; }
        public string Descripcion { get; set; }
        public string SubInforme { get; set; }
        public string Valor { get; set; }
        public string ValorFinal { get; set; }
        public string ValorDefecto { get; set; }
        public string ValorDefectoFinal { get; set; }
        public int TipoValor { get; set; }
        public int TipoRango { get; set; }

    }

    /// <summary>
    /// Resultado de impresión para clientes externos
    /// </summary>
    public class CrystalResultadoImpresion
    {
        /// <summary>
        /// OK is true only when the service replied exactly "OK". In that case MensajeError stays
        /// null. FicheroExportado is set only for CRExportar, and InformacionReport only for
        /// CRObtenerDatos.
        /// </summary>
        public bool OK { get; set; }
        public string MensajeError { get; set; }
        public Stream FicheroExportado { get; set; }
        public JSONCrystalReportDocument InformacionReport { get; set; }
    }


}
