/*
 * Loads a device's certificate from the database, checks it against an X.509 chain policy built
 * from configuration, and uses it to XAdES-sign pending TicketBAI XML documents. leerCertificado
 * must succeed first: it stores the chosen certificate in Cert, and FirmarXML refuses to sign
 * while Cert is null. FirmarXML walks the unsigned rows of the identifier table for the current
 * Equipo in IdDoc order. For each row it fetches the signature policy, signs the XML, and derives
 * the TBAI identifier from the signed XML. For non-annulment documents it also builds the QR URL
 * and PNG, then writes the results back. Each database helper opens and closes its own connection
 * from the user's ApplicationID and the database options, and reports errors as text in a ref
 * string alongside a false, null or empty result.
 */
using Microsoft.Extensions.Options;
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.Cache;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.ServiceProcess;
using Microsoft.Extensions.Configuration;
using FirmaXadesNetCore;
using FirmaXadesNetCore.Signature.Parameters;
using FirmaXadesNetCore.Signature;
using FirmaXadesNetCore.Crypto;
using QRCoder;
using System.Runtime.Serialization.Formatters.Binary;

namespace ApiObjects
{
    /// <summary>
    /// The methods that touch the database need a constructor that supplies a User and
    /// DatabaseOptions, because they read ApplicationID, Equipo and the company fields from the
    /// user.
    /// </summary>
    public class Certificado
    {
        #region Properties
        public string NumeroSerie { get; set; }
        public string Version { get; set; }
        public string TipoDispositivo { get; set; }
        public string Fabricante { get; set; }
        public string Modelo { get; set; }
        /// <summary>
        /// Within this class it is assigned by leerCertificado once the chain and serial checks
        /// pass, and FirmarXML signs with it.
        /// </summary>
        public X509Certificate2 Cert { get; set; }

        #endregion

        #region Variable(s)
        /// <summary>
        /// Table name concatenated into the SQL of FirmarXML and both GuardarResultados methods,
        /// where each row is keyed by IdDoc and Equipo and holds the generated XML, the signed XML
        /// and the identifier.
        /// </summary>
        private static string CONST_TABLA_IDENTIFICATIVO = "vTBAI_Identificativo";
        /// <summary>
        /// FirmarXML rejects an identifier of any other length, and this check also catches the
        /// empty string that GenerarIdentificativoTBAI returns on error.
        /// </summary>
        private static int CONST_LONGITUD_TBAI = 39;

        private readonly IOptions<DatabaseOptions> _dbOptions;
        private readonly User _currentUser;
        /// <summary>
        /// Set only by the three-argument constructor; when it is null, ValidarCertificado ignores
        /// configuration and uses its defaults.
        /// </summary>
        private readonly IConfiguration _iconfiguration;
        #endregion

        #region Constructors
        /// <summary>
        /// Leaves the user and options null. ValidarCertificado and the Base64 and image helpers
        /// work without them, but every method that opens a connection dereferences _currentUser.
        /// </summary>
        public Certificado()
        {

        }
        /// <summary>
        /// Without configuration, ValidarCertificado validates with EntireChain, Online and NoFlag.
        /// </summary>
        public Certificado(User currentUser, IOptions<DatabaseOptions> dbOptions)
        {
            _dbOptions = dbOptions;
            _currentUser = currentUser;
        }
        public Certificado(User currentUser, IOptions<DatabaseOptions> dbOptions, IConfiguration configuration)
        {
            _dbOptions = dbOptions;
            _currentUser = currentUser;
            _iconfiguration = configuration;
        }
#pragma warning disable SYSLIB0011
        public Certificado(BinaryFormatter cert, string dd)
        {

        }
#pragma warning restore SYSLIB0011
        #endregion

        #region Funciones
        /// <summary>
        /// Builds an X509Chain for cert using the TBAI:RevocationFlags, TBAI:RevocationMode and
        /// TBAI:VerificationFlags settings and returns whether the chain builds. On failure it
        /// fills respuesta with a status message and the policy in force. Any exception is rethrown
        /// as a plain Exception carrying only its message, prefixed with "Error: ".
        /// </summary>
        public bool ValidarCertificado(X509Certificate2 cert, ref string respuesta)
        {
            try
            {
                var chain = new X509Chain();

                //Lectura de parámetros en configuracion
                int parametro_numerico;
                X509RevocationFlag RevocationFlag = X509RevocationFlag.EntireChain;
                // A missing or non-numeric setting, or a number that matches no case, keeps
                // EntireChain.
                if (_iconfiguration != null && int.TryParse(_iconfiguration["TBAI:RevocationFlags"], out parametro_numerico))
                {
                    switch (int.Parse(_iconfiguration["TBAI:RevocationFlags"]))
                    {
                        case (int)X509RevocationFlag.EndCertificateOnly:
                            RevocationFlag = X509RevocationFlag.EndCertificateOnly;
                            break;
                        case (int)X509RevocationFlag.EntireChain:
                            RevocationFlag = X509RevocationFlag.EntireChain;
                            break;
                        case (int)X509RevocationFlag.ExcludeRoot:
                            RevocationFlag = X509RevocationFlag.ExcludeRoot;
                            break;
                    }
                }
                chain.ChainPolicy.RevocationFlag = RevocationFlag;

                // The default Online mode means a certificate whose revocation data cannot be
                // fetched can fail with an unknown-revocation status, unless a verification flag
                // below tolerates it.
                X509RevocationMode RevocationMode = X509RevocationMode.Online;
                if (_iconfiguration != null && int.TryParse(_iconfiguration["TBAI:RevocationMode"], out parametro_numerico))
                {
                    switch (parametro_numerico)
                    {
                        case (int)X509RevocationMode.NoCheck:
                            RevocationMode = X509RevocationMode.NoCheck;
                            break;
                        case (int)X509RevocationMode.Online:
                            RevocationMode = X509RevocationMode.Online;
                            break;
                        case (int)X509RevocationMode.Offline:
                            RevocationMode = X509RevocationMode.Offline;
                            break;
                    }
                }
                chain.ChainPolicy.RevocationMode = RevocationMode;

                // Caps the time spent on online retrieval during the chain build at 30 seconds.
                chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);

                // The switch matches single flag values and AllFlags only. A configured number
                // combining several flags matches no case and leaves NoFlag. Example: 16 selects
                // AllowUnknownCertificateAuthority, while 17 (16 plus IgnoreNotTimeValid) selects
                // nothing.
                X509VerificationFlags VerificationFlags = X509VerificationFlags.NoFlag;
                if (_iconfiguration != null && int.TryParse(_iconfiguration["TBAI:VerificationFlags"], out parametro_numerico))
                {
                    switch (parametro_numerico)
                    {
                        case (int)X509VerificationFlags.NoFlag:
                            VerificationFlags = X509VerificationFlags.NoFlag;
                            break; // The default. No flags.
                        case (int)X509VerificationFlags.IgnoreNotTimeValid:
                            VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
                            break; // Ignores that the certificate has expired.
                        case (int)X509VerificationFlags.IgnoreCtlNotTimeValid:
                            VerificationFlags = X509VerificationFlags.IgnoreCtlNotTimeValid;
                            break; // Ignores that the certificate trust list (CTL) has expired.
                        case (int)X509VerificationFlags.IgnoreNotTimeNested:
                            VerificationFlags = X509VerificationFlags.IgnoreNotTimeNested;
                            break; // Ignores that the CTL is not valid for all uses.
                        case (int)X509VerificationFlags.IgnoreInvalidBasicConstraints:
                            VerificationFlags = X509VerificationFlags.IgnoreInvalidBasicConstraints;
                            break; // Ignores that a certificate has an invalid basic constraint, such as exceeding the certificate path length.
                        case (int)X509VerificationFlags.AllowUnknownCertificateAuthority:
                            VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                            break;  // Ignores that the certification authority is unknown.
                        case (int)X509VerificationFlags.IgnoreWrongUsage:
                            VerificationFlags = X509VerificationFlags.IgnoreWrongUsage;
                            break; // Ignores that the certificate is not valid for the proposed usage.
                        case (int)X509VerificationFlags.IgnoreInvalidName:
                            VerificationFlags = X509VerificationFlags.IgnoreInvalidName;
                            break; // Ignores that the certificate is not valid because of an invalid common name (CN).
                        case (int)X509VerificationFlags.IgnoreInvalidPolicy:
                            VerificationFlags = X509VerificationFlags.IgnoreInvalidPolicy;
                            break; // Ignores that the certificate is not valid for the proposed certificate policy.
                        case (int)X509VerificationFlags.IgnoreEndRevocationUnknown:
                            VerificationFlags = X509VerificationFlags.IgnoreEndRevocationUnknown;
                            break; // Ignores that the certificate revocation is unknown.
                        case (int)X509VerificationFlags.IgnoreCtlSignerRevocationUnknown:
                            VerificationFlags = X509VerificationFlags.IgnoreCtlSignerRevocationUnknown;
                            break; // Ignores that the certificate trust list (CTL) signer is unknown.
                        case (int)X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown:
                            VerificationFlags = X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown;
                            break; // Ignores that the certification authority revocation is unknown.
                        case (int)X509VerificationFlags.IgnoreRootRevocationUnknown:
                            VerificationFlags = X509VerificationFlags.IgnoreRootRevocationUnknown;
                            break;  // Ignores that the root revocation is unknown.
                        case (int)X509VerificationFlags.AllFlags:
                            VerificationFlags = X509VerificationFlags.AllFlags;
                            break;
                    }
                }
                chain.ChainPolicy.VerificationFlags = VerificationFlags;

                // Build returns true only when the chain satisfies the policy; the flags set above
                // decide which problems are tolerated.
                if (chain.Build(cert))
                {
                    return true;
                }
                // Each pass overwrites respuesta, so the text returned describes the last status
                // in ChainStatus, followed by the mode and flags that were used.
                if (chain.ChainStatus.Length > 0)
                {
                    respuesta = "";
                    foreach (X509ChainStatus chainStatus in chain.ChainStatus)
                    {
                        respuesta = chainStatus.Status.ToString() + " - " + chainStatus.StatusInformation;
                        respuesta = respuesta + Environment.NewLine + " RevocationMode " + chain.ChainPolicy.RevocationMode.ToString();
                        respuesta = respuesta + " | RevocationFlags " + chain.ChainPolicy.RevocationFlag.ToString();
                        respuesta = respuesta + " | VerificationFlags " + chain.ChainPolicy.VerificationFlags.ToString();
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                throw new Exception("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads the row for the current user's Equipo from TBAI_Certificados and imports it with
        /// its decrypted password. It picks one certificate, validates it and, when the serial
        /// check allows, stores it in Cert. A missing row or certificate, failed validation or
        /// serial mismatch returns false with a message in resultadoValidacion. Exceptions after
        /// the query runs also return false with their message, while earlier ones, such as opening
        /// the connection, are rethrown with only their message.
        /// </summary>
        public bool leerCertificado(ref string resultadoValidacion)
        {
            try
            {
                string sql;
                SqlCommand cmd;
                SqlConnection cn;
                SqlDataReader reader;
                byte[] certificadoByte;
                X509Certificate2 cert = default(X509Certificate2);
                String NumSerieEquipo = "";
                String ClaveCertificado = "";
                String NumSerieEquipoCERT;
                Boolean obligatorio = false;

                //Abro conexión con la BBDD
                cn = new Connection(_currentUser.ApplicationID, _dbOptions).GetConnection();
                cn.Open();

                //Obtengo el certificado de la BBDD
                sql = "SELECT Certificado,NumSerieEquipo,ClaveCertificado FROM TBAI_Certificados WHERE NombreEquipo=@NombreEquipo";
                cmd = new SqlCommand(sql, cn);
                SqlParameter prm = new SqlParameter();
                prm.ParameterName = "@NombreEquipo";
                prm.Value = _currentUser.Equipo;
                cmd.Parameters.Add(prm);
                reader = cmd.ExecuteReader();

                try
                {
                    // Only the first returned row is used if several share the NombreEquipo.
                    if (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            certificadoByte = (byte[])reader.GetValue(0);
                        }
                        else
                        {
                            resultadoValidacion = "No se ha encontrado el certificado para el dispositivo.";
                            return false;
                        }
                        if (!reader.IsDBNull(2))
                        {
                            ClaveCertificado = reader.GetString(2);
                        }

                        // A null or empty stored password stays an empty string and is imported as
                        // such.
                        if (!string.IsNullOrEmpty(ClaveCertificado))
                        {
                            ApiEncryption api = new ApiEncryption();
                            ClaveCertificado = api.AESDecrypt(ClaveCertificado, false);
                        }

                        // The imported data can yield several certificates, such as a PFX that
                        // carries its issuer chain.
                        X509Certificate2Collection certificados = new X509Certificate2Collection();
                        certificados.Import(certificadoByte, ClaveCertificado, X509KeyStorageFlags.DefaultKeySet);

                        // An empty X509Certificate2 has a zero Handle, so the first certificate is
                        // always copied, and any later one holding a private key replaces it; with
                        // several keyed certificates the last one wins. The validation calls in
                        // this loop ignore their result and only leave their message in
                        // resultadoValidacion.
                        cert = new X509Certificate2();
                        foreach (X509Certificate2 cer in certificados)
                        {
                            ValidarCertificado(cer, ref resultadoValidacion);
                            if (cer.HasPrivateKey || cert.Handle == IntPtr.Zero)
                                cert = new X509Certificate2(cer);
                        }

                        // The serial number is read before the reader closes, because without MARS
                        // a connection allows only one open reader and the second query below
                        // reuses cn.
                        if (!reader.IsDBNull(1))
                        {
                            NumSerieEquipo = reader.GetString(1);
                        }
                        reader.Close();

                        if (ValidarCertificado(cert, ref resultadoValidacion))
                        {
                            // The serial number expected from the certificate is the CN value of
                            // its subject name.
                            NumSerieEquipoCERT = Certificado_ObtenerCN(cert.SubjectName.Name);

                            //Si el número de serie es obligatorio, lo validamos con el del equipo
                            sql = "SELECT Obligatorio FROM funTblTBAI_NumSerieEquipo()";
                            cmd = new SqlCommand(sql, cn);
                            reader = cmd.ExecuteReader();
                            if (reader.Read())
                            {
                                obligatorio = reader.GetBoolean(0);
                            }
                            reader.Close();

                            // Passes when the serial number is optional, or when the stored
                            // NumSerieEquipo equals the trimmed CN exactly, case included.
                            // Example: stored ABC123 and CN ABC123 pass, while stored ABC123 and
                            // CN ABC124 fail only when Obligatorio is true.
                            if ((NumSerieEquipo == NumSerieEquipoCERT && obligatorio) || !obligatorio)
                            {
                                this.Cert = cert;
                                return true;
                            }
                            else
                            {
                                resultadoValidacion = "El nº de serie del equipo (" + NumSerieEquipo + ") no coincide con el del certificado (" + NumSerieEquipoCERT + ").";
                                return false;
                            }
                        }
                        else
                        {
                            // resultadoValidacion keeps the chain message written by
                            // ValidarCertificado.
                            return false;
                        }
                    }
                    else
                    {
                        resultadoValidacion = "No se ha encontrado el certificado";
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    resultadoValidacion = ex.Message;
                    return false;
                }
                finally
                {
                    // Runs on every exit from the inner try, including the early returns, so the
                    // connection is always closed there; closing an already closed reader is
                    // allowed.
                    reader.Close();
                    cn.Close();
                    cn.Dispose();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Signs, with Cert, every row of the identifier table that has no XMLFirmado yet for the
        /// current Equipo, so leerCertificado must have succeeded first. The first failing step
        /// returns false with the reason in aErrores; rows already saved stay signed and the
        /// remaining rows are left untouched. Returns true once every row is saved.
        /// </summary>
        public bool FirmarXML(ref string aErrores)
        {
            string sql;
            XmlDocument documento = new XmlDocument();
            XmlDocument xmlFirmado = new XmlDocument();

            try
            {
                if (this.Cert != null)
                {
                    // ORDER BY IdDoc matters because GuardarResultados_Tabla reads the latest
                    // signed document with a lower IdDoc, so each earlier document must be saved
                    // before the next one is signed.
                    sql = "SELECT XMLGenerado,Iddoc,Anulacion,Generado FROM " + CONST_TABLA_IDENTIFICATIVO + " WHERE XMLFirmado IS NULL AND Equipo=@Equipo ORDER BY IdDoc";
                    SqlConnection cn = new Connection(_currentUser.ApplicationID, _dbOptions).GetConnection();
                    cn.Open();
                    SqlCommand cmd = new SqlCommand(sql, cn);
                    SqlParameter prm = new SqlParameter();
                    prm.ParameterName = "@Equipo";
                    prm.Value = _currentUser.Equipo;
                    cmd.Parameters.Add(prm);
                    SqlDataReader reader = cmd.ExecuteReader();
                    byte[] QR;
                    int iddoc;
                    bool anulacion;

                    try
                    {
                        // An empty result is reported as a failure, not as a successful no-op.
                        if (!reader.HasRows)
                        {
                            aErrores = "No se ha encontrado nada que firmar.";
                            return false;
                        }

                        // Each helper called inside this loop opens its own connection, which lets
                        // this reader stay open on cn while they query and update.
                        while (reader.Read())
                        {
                            // The XML to sign is read from the fourth selected column, Generado.
                            documento.LoadXml((string)reader.GetValue(3));
                            iddoc = (int)reader.GetValue(1);
                            anulacion = (bool)reader.GetValue(2);

                            //Obtención de la política de firma
                            SignatureParameters parametrosFirma = ObtenerPoliticaFirma(ref aErrores, iddoc);
                            // A null result means ObtenerPoliticaFirma has already written its
                            // reason into aErrores.
                            if (parametrosFirma == null) return false;

                            //Realizo el proceso de firmado del documento
                            parametrosFirma.Signer = new Signer(this.Cert);
                            // The document is serialized to UTF-8 bytes for the signing service,
                            // and the signed document it returns becomes xmlFirmado.
                            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(documento.OuterXml));

                            XadesService servicioFirma = new XadesService();
                            SignatureDocument docFirmado = servicioFirma.Sign(stream, parametrosFirma);

                            xmlFirmado = docFirmado.Document;

                            string identificativo = GenerarIdentificativoTBAI(xmlFirmado, ref aErrores);
                            if (identificativo.Length != CONST_LONGITUD_TBAI)
                            {
                                aErrores = aErrores + "El identificativo TBAI calculado no es correcto.";
                                return false;
                            }

                            // Annulment documents get an identifier but no QR URL or image, and
                            // they are saved without the previous-invoice values.
                            if (!anulacion)
                            {
                                string urlQR = Generar_urlQR(xmlFirmado, identificativo, iddoc, ref aErrores);
                                if (urlQR.Length == 0)
                                {
                                    aErrores = aErrores + "El QR no se ha generado correctamente.";
                                    return false;
                                }
                                // GenerarImagenQR reports failure only by appending to aErrores,
                                // so any text already in aErrores at this point counts as a QR
                                // failure.
                                QR = GenerarImagenQR(urlQR, ref aErrores);
                                if (aErrores.Length > 0)
                                {
                                    aErrores = aErrores + " No se pudo generar correctamente el código QR.";
                                    return false;
                                }

                                if (!GuardarResultados_Tabla(ref aErrores, xmlFirmado, identificativo, iddoc, urlQR, QR))
                                {
                                    aErrores = aErrores + " No se pudieron guardar los resultados en tabla.";
                                    return false;
                                }
                            }

                            else
                            {
                                if (!GuardarResultados_Tabla_Anulacion(ref aErrores, xmlFirmado, identificativo, iddoc))
                                {
                                    aErrores = aErrores + " No se pudieron guardar los resultados en tabla.";
                                    return false;
                                }
                            }

                        }

                        reader.Close();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // This catch overwrites aErrores with the exception message, replacing
                        // text that earlier steps appended.
                        aErrores = ex.Message;
                        return false;
                    }
                    finally
                    {
                        // Closes the reader and connection on every exit from the loop, including
                        // the early returns.
                        reader.Close();
                        cn.Close();
                        cn.Dispose();
                    }
                }
                else
                {
                    aErrores = "No se ha encontrado certificado para la firma.";
                    return false;
                }

            }
            catch (Exception ex)
            {
                aErrores = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads the policy URL, its hash and the province name for a document and builds XAdES
        /// parameters: SHA-256 digest, RSA-SHA256 signature and enveloped packaging, with the URL
        /// used as both policy identifier and URI. Returns null with the reason appended to
        /// aErrores when no row is found, the URL or hash is empty, or a read fails, such as a NULL
        /// column, which GetString rejects.
        /// </summary>
        private SignatureParameters ObtenerPoliticaFirma(ref string aErrores, int aIdDoc)
        {
            try
            {
                string sql;
                SqlConnection cn = new Connection(_currentUser.ApplicationID, _dbOptions).GetConnection();
                cn.Open();
                SqlCommand cmd;
                SqlDataReader reader;
                SignatureParameters parametrosFirma = new SignatureParameters();
                try
                {
                    sql = "SELECT urlFirma,hashFirma,NombreProvincia FROM funTblTBAI_getParametrosHaciendaForal(@IdDoc)";
                    cmd = new SqlCommand(sql, cn);
                    cmd.Parameters.AddWithValue("@IdDoc", aIdDoc);
                    reader = cmd.ExecuteReader();
                    string UrlPolicy = "";
                    string HashPolicy = "";
                    string NombreProvincia = "";
                    if (reader.Read())
                    {
                        UrlPolicy = reader.GetString(0);
                        HashPolicy = reader.GetString(1);
                        NombreProvincia = reader.GetString(2);
                    }
                    reader.Close();

                    // A missing row also ends here, because the variables start empty.
                    if (UrlPolicy.Length == 0)
                    {
                        aErrores = aErrores + "No se ha encontrado el valor del parámetro TBAI_URL_POLITICA_FIRMA" + NombreProvincia;
                        return null;
                    }
                    if (HashPolicy.Length == 0)
                    {
                        aErrores = aErrores + "No se ha encontrado el valor del parámetro TBAI_URL_POLITICA_FIRMA" + NombreProvincia + "_HASH";
                        return null;
                    }

                    parametrosFirma.SignaturePolicyInfo = new SignaturePolicyInfo();
                    parametrosFirma.DigestMethod = DigestMethod.SHA256;
                    parametrosFirma.SignatureMethod = SignatureMethod.RSAwithSHA256;
                    parametrosFirma.SignaturePackaging = SignaturePackaging.ENVELOPED;
                    parametrosFirma.SignaturePolicyInfo.PolicyIdentifier = UrlPolicy;
                    parametrosFirma.SignaturePolicyInfo.PolicyHash = HashPolicy;
                    // The policy hash is declared as a digest of the same algorithm as the
                    // document digest, SHA-256.
                    parametrosFirma.SignaturePolicyInfo.PolicyDigestAlgorithm = parametrosFirma.DigestMethod;
                    parametrosFirma.SignaturePolicyInfo.PolicyUri = UrlPolicy;

                    return parametrosFirma;
                }
                catch (Exception ex)
                {
                    aErrores = aErrores + ex.Message;
                    return null;
                }
                finally
                {
                    cn.Close();
                    cn.Dispose();
                }

            }
            catch (Exception ex)
            {
                aErrores = aErrores + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Builds TBAI-{NIF}-{6 date digits}-{first 13 characters of the signature value}-{CRC8 of
        /// everything before it} from the first NIF, FechaExpedicionFactura and ds:SignatureValue
        /// elements of the signed document. A missing element or text that is too short throws,
        /// which sets aErrores to the message and returns an empty string.
        /// </summary>
        private string GenerarIdentificativoTBAI(XmlDocument documento, ref string aErrores)
        {
            try
            {
                /**
             * Función pare generar el identificativo a partir de un documento firmado 
             */
                String valorIdentificativo = "TBAI-";
                valorIdentificativo += documento.GetElementsByTagName("NIF").Item(0).InnerText;
                valorIdentificativo += "-";
                // With the dashes removed, characters 0 to 3 and 6 to 7 of the date text are kept;
                // for a day-month-year value these are the day, the month and the last two digits
                // of the year.
                valorIdentificativo += documento.GetElementsByTagName("FechaExpedicionFactura").Item(0).InnerText.Replace("-", "").Substring(0, 4);
                valorIdentificativo += documento.GetElementsByTagName("FechaExpedicionFactura").Item(0).InnerText.Replace("-", "").Substring(6, 2);
                valorIdentificativo += "-";
                valorIdentificativo += documento.GetElementsByTagName("ds:SignatureValue")[0].InnerText.Substring(0, 13);
                valorIdentificativo += "-";
                // The CRC covers the identifier text including its final dash. The fixed parts
                // take 27 characters (a 5-character prefix, three more dashes, 6 date digits and
                // 13 signature characters), so the NIF and CRC text together must take 12 to pass
                // the 39-character check.
                valorIdentificativo += CRC8.calculate(valorIdentificativo);

                return valorIdentificativo;
            }
            catch (Exception ex)
            {
                aErrores = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// Saves a signed ordinary document. It first copies SerieFactura, NumFactura,
        /// FechaExpedicionFactura and the first 100 characters of the signature value from the
        /// latest signed document with a lower IdDoc into the previous-invoice columns. It then
        /// updates the row for this IdDoc and Equipo with the identifier, the signed XML, the QR
        /// URL and the PNG. Any failure returns false with the message appended to aErrores.
        /// </summary>
        private bool GuardarResultados_Tabla(ref string aErrores, XmlDocument xmlFirmado, String identificativo, int idDoc, string urlQR, byte[] qr)
        {
            /* 
             * Función para guardar los resultados en la tabla TBAI_Identificativo
             * Se ha optado por guardarlo en tabla independiente y no guardarlo dentro del XML porque tras ser firmado
             * el documento se crea una firma que hace que cambie el documento completo y pierda las propiedades
             * añadidas después de generar cada documento.
            */
            try
            {
                string sql;
                SqlCommand cmd;
                string serieFACanterior = "";
                string numFACanterior = "";
                string fechaExpFACanterior = "";
                string firmaFACanterior = "";
                XmlDocument docAnterior = new XmlDocument();
                SqlConnection cn = new Connection(_currentUser.ApplicationID, _dbOptions).GetConnection();
                cn.Open();
                try
                {
                    //Preparación de la conexión a la BBDD
                    sql = "SELECT TOP 1 XMLFirmado FROM ";
                    // The lookup is not filtered by Equipo, so the previous document can belong to
                    // another Equipo; when none exists, the four previous-invoice values are saved
                    // as empty strings.
                    sql = sql + CONST_TABLA_IDENTIFICATIVO + " WHERE XMLFirmado IS NOT NULL AND IdDoc<@IdDoc ORDER BY IdDoc DESC";
                    cmd = new SqlCommand(sql, cn);
                    cmd.Parameters.AddWithValue("@IdDoc", idDoc);
                    SqlDataReader reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        docAnterior.LoadXml(reader.GetSqlXml(reader.GetOrdinal("XMLFirmado")).Value);
                        serieFACanterior = docAnterior.GetElementsByTagName("SerieFactura")[0].InnerText;
                        numFACanterior = docAnterior.GetElementsByTagName("NumFactura")[0].InnerText;
                        fechaExpFACanterior = docAnterior.GetElementsByTagName("FechaExpedicionFactura")[0].InnerText;
                        // A signature value shorter than 100 characters throws here, so the save
                        // fails.
                        firmaFACanterior = docAnterior.GetElementsByTagName("ds:SignatureValue")[0].InnerText.Substring(0, 100);
                    }
                    reader.Close();

                    sql = "UPDATE T SET IdentificativoTBAI = @IdentificativoTBAI, XMLFirmado = @XMLFirmado, SerieFacturaAnterior = @SerieFacturaAnterior ";
                    sql = sql + ", NumFacturaAnterior = @NumFacturaAnterior, FechaExpedicionFacturaAnterior = @FechaExpedicionFacturaAnterior ";
                    sql = sql + ", SignatureValueFirmaFacturaAnterior = @SignatureValueFirmaFacturaAnterior ";
                    sql = sql + ", urlQR = @urlQR, QR=@QR ";
                    sql = sql + ", Firmado=@Firmado ";
                    sql = sql + "  FROM " + CONST_TABLA_IDENTIFICATIVO + " T ";
                    sql = sql + " WHERE T.IdDoc = @IdDoc AND T.Equipo = @Equipo";
                    cmd = new SqlCommand(sql, cn);
                    cmd.Parameters.AddWithValue("@IdentificativoTBAI", identificativo);
                    // The signed document is passed twice: as SqlXml for XMLFirmado and as its
                    // OuterXml text for Firmado.
                    cmd.Parameters.AddWithValue("@XMLFirmado", new System.Data.SqlTypes.SqlXml(new XmlNodeReader(xmlFirmado)));
                    cmd.Parameters.AddWithValue("@SerieFacturaAnterior", serieFACanterior);
                    cmd.Parameters.AddWithValue("@NumFacturaAnterior", numFACanterior);
                    cmd.Parameters.AddWithValue("@FechaExpedicionFacturaAnterior", fechaExpFACanterior);
                    cmd.Parameters.AddWithValue("@SignatureValueFirmaFacturaAnterior", firmaFACanterior);
                    cmd.Parameters.AddWithValue("@IdDoc", idDoc);
                    cmd.Parameters.AddWithValue("@Equipo", _currentUser.Equipo);
                    cmd.Parameters.AddWithValue("@urlQR", urlQR);
                    cmd.Parameters.AddWithValue("@QR", new System.Data.SqlTypes.SqlBinary(qr));
                    cmd.Parameters.AddWithValue("@Firmado", xmlFirmado.OuterXml);
                    cmd.ExecuteNonQuery();

                    return true;
                }
                catch (Exception ex)
                {
                    aErrores = aErrores + ex.Message;
                    return false;
                }
                finally
                {
                    cn.Close();
                    cn.Dispose();
                }

            }
            catch (Exception ex)
            {
                aErrores = aErrores + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Saves a signed annulment document: only the identifier, XMLFirmado and Firmado of the
        /// matching IdDoc and Equipo row are updated, with no previous-document lookup and no QR.
        /// </summary>
        private bool GuardarResultados_Tabla_Anulacion(ref string aErrores, XmlDocument xmlFirmado, String identificativo, int idDoc)
        {
            /* 
             * Función para guardar los resultados de los documentos de anulación en la tabla TBAI_Identificativo
             * Se ha optado por guardarlo en tabla independiente y no guardarlo dentro del XML porque tras ser firmado
             * el documento se crea una firma que hace que cambie el documento completo y pierda las propiedades
             * añadidas después de generar cada documento.
            */
            try
            {
                string sql;
                SqlCommand cmd;
                SqlConnection cn = new Connection(_currentUser.ApplicationID, _dbOptions).GetConnection();
                cn.Open();
                try
                {
                    sql = "UPDATE T SET IdentificativoTBAI = @IdentificativoTBAI, XMLFirmado = @XMLFirmado, Firmado=@Firmado";
                    sql = sql + "  FROM " + CONST_TABLA_IDENTIFICATIVO + " T ";
                    sql = sql + " WHERE T.IdDoc = @IdDoc AND T.Equipo = @Equipo";
                    cmd = new SqlCommand(sql, cn);
                    cmd.Parameters.AddWithValue("@IdentificativoTBAI", identificativo);
                    cmd.Parameters.AddWithValue("@XMLFirmado", new System.Data.SqlTypes.SqlXml(new XmlNodeReader(xmlFirmado)));
                    cmd.Parameters.AddWithValue("@IdDoc", idDoc);
                    cmd.Parameters.AddWithValue("@Equipo", _currentUser.Equipo);
                    cmd.Parameters.AddWithValue("@Firmado", xmlFirmado.OuterXml);
                    cmd.ExecuteNonQuery();

                    return true;
                }
                catch (Exception ex)
                {
                    aErrores = aErrores + ex.Message;
                    return false;
                }
                finally
                {
                    cn.Close();
                    cn.Dispose();
                }
            }
            catch (Exception ex)
            {
                aErrores = aErrores + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds the QR URL from the base URL configured for the document. It appends id, s, nf
        /// and i, taken from the identifier and the first SerieFactura, NumFactura and
        /// ImporteTotalFactura elements, then cr, a CRC8 of the whole URL up to and including
        /// "&amp;cr=". Returns an empty string on failure and overwrites aErrores rather than
        /// appending to it.
        /// </summary>
        private string Generar_urlQR(XmlDocument documento, String identificativo, int aIdDoc, ref string aErrores)
        {
            try
            {
                string url = "";
                string sql;
                SqlCommand cmd;
                SqlConnection cn = new Connection(_currentUser.ApplicationID, _dbOptions).GetConnection();
                cn.Open();
                SqlDataReader reader;
                try
                {
                    sql = "SELECT urlQR FROM funTblTBAI_getParametrosHaciendaForal(@IdDocIdentificativo)";
                    cmd = new SqlCommand(sql, cn);
                    cmd.Parameters.AddWithValue("@IdDocIdentificativo", aIdDoc);
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        url = reader.GetString(0);
                    }
                    reader.Close();

                    // A missing row and an empty urlQR both end here.
                    if (url.Length == 0)
                    {
                        aErrores = "No se ha encontrado la URL de acceso para la empresa " + _currentUser.IdEmpresa.ToString() + " y delegación " + _currentUser.IdDelegacion.ToString();
                        return "";
                    }
                    // Resulting shape:
                    // {base}?id={identifier}&s={series}&nf={number}&i={amount}&cr={crc}.
                    url = url + "?id=" + identificativo;
                    url = url + "&s=" + documento.GetElementsByTagName("SerieFactura").Item(0).InnerText;
                    url = url + "&nf=" + documento.GetElementsByTagName("NumFactura").Item(0).InnerText;
                    url = url + "&i=" + documento.GetElementsByTagName("ImporteTotalFactura").Item(0).InnerText;
                    url = url + "&cr=" + CRC8.calculate(url);

                    return url;
                }
                catch (Exception ex)
                {
                    aErrores = ex.Message;
                    return "";
                }
                finally
                {
                    cn.Close();
                    cn.Dispose();
                }
            }
            catch (Exception ex)
            {
                aErrores = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// Encodes the image's bytes, saved in the given format, as Base64 text.
        /// </summary>
        public String ImageToBase64(Image image, System.Drawing.Imaging.ImageFormat format)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Convert Image to byte[]
                image.Save(ms, format);
                byte[] imageBytes = ms.ToArray();

                // Convert byte[] to Base64 String
                return Convert.ToBase64String(imageBytes);
            }
        }

        /// <summary>
        /// The MemoryStream is not disposed because Image.FromStream needs its stream to stay open
        /// for the image's lifetime; writing the bytes back over the same buffer leaves the content
        /// unchanged.
        /// </summary>
        public Image Base64ToImage(string base64String)
        {
            // Convert Base64 String to byte[]
            byte[] imageBytes = Convert.FromBase64String(base64String);
            var ms = new MemoryStream(imageBytes, 0, imageBytes.Length);
            {

                // Convert byte[] to Image
                ms.Write(imageBytes, 0, imageBytes.Length);
                return Image.FromStream(ms, true);
            }
        }

        /// <summary>
        /// Returns the PNG bytes of a QR code for url at error-correction level Q, with 20 pixels
        /// per module and a quiet zone. On failure it appends the message to aErrores and returns
        /// an empty array; FirmarXML detects this through aErrores, not through the array.
        /// </summary>
        public byte[] GenerarImagenQR(string url, ref string aErrores)
        {
            /* 
             * Función para generar el código QR con la información necesaria para el envío del TicketBAI a Hacienda Foral
            */
            MemoryStream imagen = new MemoryStream();
            try
            {
                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
                PngByteQRCode qrCode = new PngByteQRCode(qrCodeData);
                var qrCodeImage = qrCode.GetGraphic(20, true);

                imagen = new MemoryStream(qrCodeImage);

                return imagen.ToArray();
            }
            catch (Exception ex)
            {
                aErrores = aErrores + ex.Message;
                return imagen.ToArray();
            }
        }

        /// <summary>
        /// Returns the value of the last CN attribute in a distinguished name, or an empty string
        /// if there is none. Splitting on commas and then on equals signs cuts any value that
        /// contains either character. Example: "CN=ABC123, O=Org, C=ES" gives ABC123.
        /// </summary>
        private string Certificado_ObtenerCN(string aSubject)
        {
            string[] aCampos = aSubject.Split(",");
            string[] aValores;
            string idfiscal = "";

            try
            {
                foreach (String x in aCampos)
                {
                    aValores = x.Split("=");
                    if (aValores[0].Trim() == "CN")
                    {
                        idfiscal = aValores[1].Trim();
                    }
                }
                return idfiscal;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Encodes UTF-8 text as Base64; Base64Decode reverses it and throws FormatException on
        /// input that is not valid Base64.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }
        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }
        #endregion
    }
}
