using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// The credentials a user gives for re-authentication. A client encrypts them for the agent:
    /// user name and password with a fresh AES session key (under the IV the agent sent), and the
    /// session key with the agent's RSA public key; the agent decrypts them with its private key.
    /// </summary>
    public class AuthenticationPackage : IDisposable
    {
        public AuthenticationPackage(string userName, SecureString password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; private set; }

        public SecureString Password { get; private set; }

        public static byte[] EncryptAuthPackage(AuthenticationPackage package, byte[] iv, byte[] publicKeyExponent, byte[] publicKeyModulus, out byte[] encryptedSessionKey)
        {
            using (var aes = Aes.Create())
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Exponent = publicKeyExponent, Modulus = publicKeyModulus });
                aes.GenerateKey();
                encryptedSessionKey = rsa.Encrypt(aes.Key, true);
                var plain = Encoding.UTF8.GetBytes(package.UserName + "\0" + ToString(package.Password));
                try
                {
                    using (var encryptor = aes.CreateEncryptor(aes.Key, iv))
                        return encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }
                finally
                {
                    Array.Clear(plain, 0, plain.Length);
                }
            }
        }

        public static AuthenticationPackage DecryptAuthPackage(byte[] encryptedPackage, byte[] iv, byte[] encryptedSessionKey, RSAParameters privateKey)
        {
            using (var aes = Aes.Create())
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(privateKey);
                var sessionKey = rsa.Decrypt(encryptedSessionKey, true);
                byte[] plain;
                using (var decryptor = aes.CreateDecryptor(sessionKey, iv))
                    plain = decryptor.TransformFinalBlock(encryptedPackage, 0, encryptedPackage.Length);
                var text = Encoding.UTF8.GetString(plain);
                Array.Clear(plain, 0, plain.Length);
                var separator = text.IndexOf('\0');
                var password = new SecureString();
                foreach (var c in text.Substring(separator + 1))
                    password.AppendChar(c);
                password.MakeReadOnly();
                return new AuthenticationPackage(text.Substring(0, separator), password);
            }
        }

        private static string ToString(SecureString value)
        {
            if (value == null) return string.Empty;
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }

        public void Dispose()
        {
            if (Password != null)
                Password.Dispose();
        }
    }
}
