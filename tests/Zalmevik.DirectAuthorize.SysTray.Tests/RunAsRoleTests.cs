using System;
using System.IO;
using Xunit;
using Zalmevik.DirectAuthorize.RunAsRole.Common;

namespace Zalmevik.DirectAuthorize.SysTray.Tests
{
    public class RunAsRoleTests
    {
        /// <summary>
        /// Console.Error is swapped for the run and restored in finally, so later tests write to
        /// the real stream even if Run throws.
        /// </summary>
        private static int Run(string[] args, out string error)
        {
            var old = Console.Error;
            var writer = new StringWriter();
            Console.SetError(writer);
            try
            {
                return new RunAsRoleHelper(args, true).Run();
            }
            finally
            {
                Console.SetError(old);
                error = writer.ToString();
            }
        }

        [Fact]
        public void WithoutAgentTheHelperGivesItsOwnError()
        {
            string error;
            // No agent answers during tests, so the roles lookup fails with exit code 1.
            Assert.Equal(1, Run(new[] { "/bin/ls", "-l" }, out error));
            Assert.Contains("Failed to get the roles for '/bin/ls'", error);

            // With no arguments the helper prints its usage and still exits with 1.
            Assert.Equal(1, Run(new string[0], out error));
            Assert.Contains("Usage:", error);
        }

        [Fact]
        public void CredentialsReachTheAgentOnlyWithItsKey()
        {
            using (var agentKey = new System.Security.Cryptography.RSACryptoServiceProvider(2048))
            using (var other = new System.Security.Cryptography.RSACryptoServiceProvider(2048))
            {
                // The private part is exported too, because decryption needs it.
                var key = agentKey.ExportParameters(true);
                var iv = new byte[16];
                // The seeded Random gives the same IV on every run.
                new Random(1).NextBytes(iv);
                var password = new System.Security.SecureString();
                foreach (var c in "p@ss w0rd") password.AppendChar(c);
                byte[] sessionKey;
                byte[] encrypted;
                using (var package = new Zalmevik.DirectAuthorize.Common.AuthenticationPackage(@"CORP\alice", password))
                    encrypted = Zalmevik.DirectAuthorize.Common.AuthenticationPackage.EncryptAuthPackage(package, iv, key.Exponent, key.Modulus, out sessionKey);

                using (var received = Zalmevik.DirectAuthorize.Common.AuthenticationPackage.DecryptAuthPackage(encrypted, iv, sessionKey, key))
                {
                    Assert.Equal(@"CORP\alice", received.UserName);
                    // NetworkCredential reads the SecureString back as plain text for the
                    // comparison.
                    Assert.Equal("p@ss w0rd", new System.Net.NetworkCredential(string.Empty, received.Password).Password);
                }
                // The same bytes decrypted with a different RSA key must fail with a
                // CryptographicException.
                Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => Zalmevik.DirectAuthorize.Common.AuthenticationPackage.DecryptAuthPackage(encrypted, iv, sessionKey, other.ExportParameters(true)));
            }
        }
    }
}
