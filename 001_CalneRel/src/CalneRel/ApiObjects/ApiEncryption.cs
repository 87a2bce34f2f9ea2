/*
 * Encrypts and decrypts strings with AES under a fixed key and IV and returns Base64, which can be
 * URL-escaped. It also reverses ASP.NET Core DataProtection payloads made under one purpose
 * string.
 */
using Microsoft.AspNetCore.DataProtection;
using System.Security.Cryptography;
using System.Text;

namespace ApiObjects
{
    /// <summary>
    /// Cifrado de cadenas de configuración y credenciales (AES) y de DataProtection.
    /// </summary>
    public class ApiEncryption
    {
        // Claves de ejemplo: se sustituyen por las de la instalación.
        private const string AESKey = "REPLACE_WITH_AES_KEY_OF_32_BYTES";
        private const string AESIV = "REPLACE_AES_IV16";
        private const string Proposito = "CalneRel.ApiEncryption";

        /// <summary>
        /// This is null when the parameterless constructor is used, so Decrypt then works only for
        /// null or empty input.
        /// </summary>
        private readonly IDataProtector _protector;

        public ApiEncryption() { }

        public ApiEncryption(IDataProtectionProvider provider)
        {
            _protector = provider.CreateProtector(Proposito);
        }

        public string AESEncrypt(string cadena) => AESEncrypt(cadena, false);

        /// <summary>
        /// Cifra la cadena; urlEncode la deja lista para ir en una url.
        /// </summary>
        public string AESEncrypt(string cadena, bool urlEncode)
        {
            using Aes aes = CreateAes();
            byte[] bytes = Encoding.UTF8.GetBytes(cadena ?? "");
            // Aes.Create defaults to CBC with PKCS7 padding, so a 5-byte input becomes one 16-byte
            // block and then 24 Base64 characters.
            string cifrada = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length));
            // Escaping turns the Base64 characters +, / and = into %2B, %2F and %3D, so AESDecrypt
            // must get the same urlEncode flag.
            return urlEncode ? Uri.EscapeDataString(cifrada) : cifrada;
        }

        public string AESDecrypt(string cadena, bool urlEncode)
        {
            using Aes aes = CreateAes();
            byte[] bytes = Convert.FromBase64String(urlEncode ? Uri.UnescapeDataString(cadena) : cadena);
            return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length));
        }

        public string Decrypt(string cadena)
        {
            return string.IsNullOrEmpty(cadena) ? cadena : _protector.Unprotect(cadena);
        }

        private static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            // The UTF-8 key must be 16, 24 or 32 bytes and the IV exactly 16 bytes, or these
            // setters throw.
            aes.Key = Encoding.UTF8.GetBytes(AESKey);
            aes.IV = Encoding.UTF8.GetBytes(AESIV);
            return aes;
        }
    }
}
