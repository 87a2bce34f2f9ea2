// Stand-in for the FirmaXadesNetCore library (not served here): only the members Certificado.cs calls.
// It really signs: an enveloped XAdES-EPES signature (ds:/xades: prefixes, RSA-SHA256, SHA-256 digests,
// the signature policy given) built on System.Security.Cryptography.Xml, verifiable with SignedXml.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using FirmaXadesNetCore.Crypto;
using FirmaXadesNetCore.Signature;
using FirmaXadesNetCore.Signature.Parameters;

namespace FirmaXadesNetCore.Crypto
{
    public class Signer
    {
        internal X509Certificate2 Certificate { get; }
        internal RSA SigningKey { get; }

        public Signer(X509Certificate2 certificate)
        {
            Certificate = certificate;
            SigningKey = certificate.GetRSAPrivateKey() ?? throw new Exception("El certificado no tiene clave privada RSA.");
        }
    }

    public class DigestMethod
    {
        /// <summary>
        /// Only SHA-256 is offered in this stub, while the library's DigestMethod also has SHA1 and
        /// SHA512, and its SignatureMethod has the matching RSA variants.
        /// </summary>
        public static DigestMethod SHA256 = new DigestMethod(SignedXml.XmlDsigSHA256Url, System.Security.Cryptography.SHA256.HashData);

        internal string URI { get; }
        internal Func<byte[], byte[]> Hash { get; }

        private DigestMethod(string uri, Func<byte[], byte[]> hash)
        {
            URI = uri;
            Hash = hash;
        }
    }

    public class SignatureMethod
    {
        public static SignatureMethod RSAwithSHA256 = new SignatureMethod(SignedXml.XmlDsigRSASHA256Url, HashAlgorithmName.SHA256);

        internal string URI { get; }
        internal HashAlgorithmName Hash { get; }

        private SignatureMethod(string uri, HashAlgorithmName hash)
        {
            URI = uri;
            Hash = hash;
        }
    }
}

namespace FirmaXadesNetCore.Signature.Parameters
{
    public enum SignaturePackaging
    {
        /// <summary>
        /// Only ENVELOPED exists in this stub; FirmaXadesNetCore also offers enveloping and
        /// detached packaging.
        /// </summary>
        ENVELOPED
    }

    public class SignaturePolicyInfo
    {
        public string PolicyIdentifier { get; set; }
        public string PolicyHash { get; set; }
        public DigestMethod PolicyDigestAlgorithm { get; set; }
        public string PolicyUri { get; set; }
    }

    public class SignatureParameters
    {
        public Signer Signer { get; set; }
        public SignaturePolicyInfo SignaturePolicyInfo { get; set; }
        public DigestMethod DigestMethod { get; set; } = DigestMethod.SHA256;
        public SignatureMethod SignatureMethod { get; set; } = SignatureMethod.RSAwithSHA256;
        public SignaturePackaging SignaturePackaging { get; set; }
    }
}

namespace FirmaXadesNetCore.Signature
{
    public class SignatureDocument
    {
        public XmlDocument Document { get; set; }
    }
}

namespace FirmaXadesNetCore
{
    public class XadesService
    {
        private const string DS = SignedXml.XmlDsigNamespaceUrl;
        private const string XADES = "http://uri.etsi.org/01903/v1.3.2#";

        /// <summary>
        /// This stub never reads SignaturePackaging and always appends the signature inside the
        /// document element, whereas the library builds the packaging requested.
        /// </summary>
        public SignatureDocument Sign(Stream input, SignatureParameters parameters)
        {
            if (parameters.Signer == null) throw new Exception("Es necesario un certificado válido para la firma.");

            var document = new XmlDocument { PreserveWhitespace = true };
            document.Load(input);
            string id = Guid.NewGuid().ToString();
            X509Certificate2 cert = parameters.Signer.Certificate;
            DigestMethod digest = parameters.DigestMethod;

            // ds:Signature enveloped in the document element
            XmlElement signature = Ds(document, "Signature");
            signature.SetAttribute("xmlns:ds", DS);
            signature.SetAttribute("Id", "Signature-" + id);
            document.DocumentElement.AppendChild(signature);

            XmlElement signedInfo = Append(signature, Ds(document, "SignedInfo"));
            Append(signedInfo, Ds(document, "CanonicalizationMethod")).SetAttribute("Algorithm", SignedXml.XmlDsigC14NTransformUrl);
            Append(signedInfo, Ds(document, "SignatureMethod")).SetAttribute("Algorithm", parameters.SignatureMethod.URI);
            XmlElement refDocumento = Reference(signedInfo, "Reference-" + id, "", null, digest, SignedXml.XmlDsigEnvelopedSignatureTransformUrl);
            XmlElement refPropiedades = Reference(signedInfo, null, "#SignedProperties-" + id, "http://uri.etsi.org/01903#SignedProperties", digest, null);
            XmlElement signatureValue = Append(signature, Ds(document, "SignatureValue"));
            signatureValue.SetAttribute("Id", "SignatureValue-" + id);

            XmlElement keyInfo = Append(signature, Ds(document, "KeyInfo"));
            Append(Append(keyInfo, Ds(document, "X509Data")), Ds(document, "X509Certificate")).InnerText = Convert.ToBase64String(cert.RawData);

            // xades:QualifyingProperties with the signing time, the signing certificate and the policy
            XmlElement qualifying = Append(Append(signature, Ds(document, "Object")), Xades(document, "QualifyingProperties"));
            qualifying.SetAttribute("xmlns:xades", XADES);
            qualifying.SetAttribute("Target", "#Signature-" + id);
            XmlElement signedProperties = Append(qualifying, Xades(document, "SignedProperties"));
            signedProperties.SetAttribute("Id", "SignedProperties-" + id);
            XmlElement signatureProperties = Append(signedProperties, Xades(document, "SignedSignatureProperties"));
            Append(signatureProperties, Xades(document, "SigningTime")).InnerText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
            XmlElement certificado = Append(Append(signatureProperties, Xades(document, "SigningCertificate")), Xades(document, "Cert"));
            Digest(Append(certificado, Xades(document, "CertDigest")), digest, Convert.ToBase64String(digest.Hash(cert.RawData)));
            XmlElement issuerSerial = Append(certificado, Xades(document, "IssuerSerial"));
            Append(issuerSerial, Ds(document, "X509IssuerName")).InnerText = cert.IssuerName.Name;
            Append(issuerSerial, Ds(document, "X509SerialNumber")).InnerText = new System.Numerics.BigInteger(cert.GetSerialNumber().Concat(new byte[] { 0 }).ToArray()).ToString();
            if (parameters.SignaturePolicyInfo != null)
            {
                SignaturePolicyInfo politica = parameters.SignaturePolicyInfo;
                XmlElement policyId = Append(Append(signatureProperties, Xades(document, "SignaturePolicyIdentifier")), Xades(document, "SignaturePolicyId"));
                Append(Append(policyId, Xades(document, "SigPolicyId")), Xades(document, "Identifier")).InnerText = politica.PolicyIdentifier;
                Digest(Append(policyId, Xades(document, "SigPolicyHash")), politica.PolicyDigestAlgorithm ?? digest, politica.PolicyHash);
                if (!string.IsNullOrEmpty(politica.PolicyUri))
                    Append(Append(Append(policyId, Xades(document, "SigPolicyQualifiers")), Xades(document, "SigPolicyQualifier")), Xades(document, "SPURI")).InnerText = politica.PolicyUri;
            }
            XmlElement dataObject = Append(Append(signedProperties, Xades(document, "SignedDataObjectProperties")), Xades(document, "DataObjectFormat"));
            dataObject.SetAttribute("ObjectReference", "#Reference-" + id);
            Append(dataObject, Xades(document, "MimeType")).InnerText = "text/xml";

            // Digests over the canonical forms (inclusive C14N, in-scope namespaces), then the signature over ds:SignedInfo
            XmlDocument sinFirma = (XmlDocument)document.Clone();
            sinFirma.DocumentElement.RemoveChild(sinFirma.DocumentElement.LastChild);
            refDocumento["DigestValue", DS].InnerText = Convert.ToBase64String(digest.Hash(Canonical(sinFirma)));
            refPropiedades["DigestValue", DS].InnerText = Convert.ToBase64String(digest.Hash(Canonical(signedProperties)));
            signatureValue.InnerText = Convert.ToBase64String(parameters.Signer.SigningKey.SignData(Canonical(signedInfo), parameters.SignatureMethod.Hash, RSASignaturePadding.Pkcs1));

            return new SignatureDocument { Document = document };
        }

        private static XmlElement Reference(XmlElement signedInfo, string id, string uri, string type, DigestMethod digest, string transform)
        {
            XmlElement reference = Append(signedInfo, Ds(signedInfo.OwnerDocument, "Reference"));
            if (id != null) reference.SetAttribute("Id", id);
            if (type != null) reference.SetAttribute("Type", type);
            reference.SetAttribute("URI", uri);
            if (transform != null)
                Append(Append(reference, Ds(signedInfo.OwnerDocument, "Transforms")), Ds(signedInfo.OwnerDocument, "Transform")).SetAttribute("Algorithm", transform);
            Digest(reference, digest, "");
            return reference;
        }

        private static void Digest(XmlElement parent, DigestMethod digest, string value)
        {
            Append(parent, Ds(parent.OwnerDocument, "DigestMethod")).SetAttribute("Algorithm", digest.URI);
            Append(parent, Ds(parent.OwnerDocument, "DigestValue")).InnerText = value;
        }

        private static byte[] Canonical(XmlDocument document)
        {
            var c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(document);
            return ((MemoryStream)c14n.GetOutput(typeof(Stream))).ToArray();
        }

        private static byte[] Canonical(XmlElement element)
        {
            // The element on its own, carrying every namespace declared on its ancestors (as SignedXml sees it)
            var document = new XmlDocument { PreserveWhitespace = true };
            var copy = (XmlElement)document.AppendChild(document.ImportNode(element, true));
            for (XmlElement ancestor = element.ParentNode as XmlElement; ancestor != null; ancestor = ancestor.ParentNode as XmlElement)
                foreach (XmlAttribute attribute in ancestor.Attributes)
                    if ((attribute.Prefix == "xmlns" || attribute.Name == "xmlns") && !copy.HasAttribute(attribute.Name))
                        copy.SetAttributeNode((XmlAttribute)document.ImportNode(attribute, true));
            return Canonical(document);
        }

        private static XmlElement Append(XmlElement parent, XmlElement child) => (XmlElement)parent.AppendChild(child);
        private static XmlElement Ds(XmlDocument document, string name) => document.CreateElement("ds", name, DS);
        private static XmlElement Xades(XmlDocument document, string name) => document.CreateElement("xades", name, XADES);
    }
}
