/*
 * Wraps TripleDESCryptoServiceProvider around the key and IV given to the constructor. Encrypt
 * turns text into UTF-8 bytes, encrypts them in one TransformFinalBlock call with the provider's
 * default CBC mode and PKCS7 padding, and returns base64. Decrypt reverses each step, so only text
 * from Encrypt with the same key and IV comes back intact.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DalbeTia.Common.Encryption
{
    /// <summary>
    /// TripleDES text encryption shared by the Edge service and VelocityToEdge: UTF-8 text in, base64 (ASCII-safe) text out
    /// </summary>
    public class TripleDES
    {
        private readonly byte[] _byteKey;
        private readonly byte[] _byteIv;

        public TripleDES(byte[] byteKey, byte[] byteIv)
        {
            _byteKey = byteKey;
            _byteIv = byteIv;
        }

        public string Encrypt(string strPlainText)
        {
            // A new provider and transform are made on every call, so the instance keeps no crypto
            // state between calls.
            using (var objProvider = new TripleDESCryptoServiceProvider())
            using (var objTransform = objProvider.CreateEncryptor(_byteKey, _byteIv))
            {
                var bytePlain = Encoding.UTF8.GetBytes(strPlainText);
                return Convert.ToBase64String(objTransform.TransformFinalBlock(bytePlain, 0, bytePlain.Length));
            }
        }

        public string Decrypt(string strEncryptedText)
        {
            using (var objProvider = new TripleDESCryptoServiceProvider())
            using (var objTransform = objProvider.CreateDecryptor(_byteKey, _byteIv))
            {
                var byteEncrypted = Convert.FromBase64String(strEncryptedText);
                return Encoding.UTF8.GetString(objTransform.TransformFinalBlock(byteEncrypted, 0, byteEncrypted.Length));
            }
        }
    }
}
