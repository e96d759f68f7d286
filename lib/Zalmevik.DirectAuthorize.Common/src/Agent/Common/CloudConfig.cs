using System;
using System.Net;
using Microsoft.Win32;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The cloud join of this computer: the client certificate the tenant issued (kept base64 in
    /// the registry, per tenant) and the proxy for HTTPS.
    /// </summary>
    public static class CloudConfig
    {
        private const string CertificatesKey = RegistrySchema.Agent.AGENT_REG_KEY + @"\Cloud";

        /// <summary>
        /// True while this computer holds no certificate of the tenant.
        /// </summary>
        public static bool CloudJoinNeeded(string tenant)
        {
            return string.IsNullOrEmpty(LoadCert(tenant));
        }

        public static string LoadCert(string tenant)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(CertificatesKey))
                return key == null ? null : key.GetValue(tenant) as string;
        }

        public static void SaveCert(string tenant, string certificate)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(CertificatesKey))
                key.SetValue(tenant, certificate);
        }

        /// <summary>
        /// The system's proxy for HTTPS, or null when HTTPS goes direct.
        /// </summary>
        public static Uri GetHttpsProxy()
        {
            var probe = new Uri("https://localhost/");
            var proxy = WebRequest.GetSystemWebProxy();
            return proxy == null || proxy.IsBypassed(probe) ? null : proxy.GetProxy(probe);
        }
    }
}
