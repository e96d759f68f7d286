using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// The credentials a client gives for re-authentication: a user name and password. On the way
    /// to the agent they are AES-encrypted with a new session key and the agent's IV, and the
    /// session key is RSA-encrypted (OAEP) with the agent's public key; only the agent, holding
    /// the private key, can read them.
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

        public void Dispose()
        {
            if (Password != null)
                Password.Dispose();
        }

        public static byte[] EncryptAuthPackage(AuthenticationPackage package, byte[] iv, byte[] publicKeyExponent, byte[] publicKeyModulus, out byte[] encryptedSessionKey)
        {
            using (var aes = Aes.Create())
            using (var rsa = new RSACryptoServiceProvider())
            {
                aes.GenerateKey();
                aes.IV = iv;
                rsa.ImportParameters(new RSAParameters { Exponent = publicKeyExponent, Modulus = publicKeyModulus });
                encryptedSessionKey = rsa.Encrypt(aes.Key, true);
                byte[] plain = Serialize(package);
                try
                {
                    using (var encryptor = aes.CreateEncryptor())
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
                aes.Key = rsa.Decrypt(encryptedSessionKey, true);
                aes.IV = iv;
                byte[] plain;
                using (var decryptor = aes.CreateDecryptor())
                    plain = decryptor.TransformFinalBlock(encryptedPackage, 0, encryptedPackage.Length);
                try
                {
                    return Deserialize(plain);
                }
                finally
                {
                    Array.Clear(plain, 0, plain.Length);
                }
            }
        }

        // The user name, then the password's UTF-16 characters.
        private static byte[] Serialize(AuthenticationPackage package)
        {
            var password = new char[package.Password == null ? 0 : package.Password.Length];
            IntPtr buffer = package.Password == null ? IntPtr.Zero : Marshal.SecureStringToBSTR(package.Password);
            try
            {
                if (buffer != IntPtr.Zero)
                    Marshal.Copy(buffer, password, 0, password.Length);
                using (var stream = new MemoryStream())
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(package.UserName ?? string.Empty);
                    writer.Write(password.Length);
                    writer.Write(password);
                    writer.Flush();
                    return stream.ToArray();
                }
            }
            finally
            {
                Array.Clear(password, 0, password.Length);
                if (buffer != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(buffer);
            }
        }

        private static AuthenticationPackage Deserialize(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                string userName = reader.ReadString();
                char[] password = reader.ReadChars(reader.ReadInt32());
                var secure = new SecureString();
                foreach (char c in password)
                    secure.AppendChar(c);
                Array.Clear(password, 0, password.Length);
                secure.MakeReadOnly();
                return new AuthenticationPackage(userName, secure);
            }
        }
    }
}
