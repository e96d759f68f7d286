using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// Converts account names between their forms: a SID to DOMAIN\name (LookupAccountSid, through
    /// SecurityIdentifier.Translate) and between name formats (TranslateName of secur32).
    /// </summary>
    public static class NameFormats
    {
        public enum ExtendedNameFormat
        {
            Unknown = 0,
            Distinguished = 1,
            NT4 = 2,
            Display = 3,
            UniqueId = 6,
            Canonical = 7,
            UserPrincipal = 8,
            CanonicalEx = 9,
            ServicePrincipal = 10,
            DnsDomain = 12
        }

        /// <summary>
        /// DOMAIN\name of the SID, or an empty string when the SID can't be mapped to a name.
        /// </summary>
        public static string GetAccountName(SecurityIdentifier sid)
        {
            try
            {
                return ((NTAccount)sid.Translate(typeof(NTAccount))).Value;
            }
            catch (IdentityNotMappedException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The name in another format, or null when it can't be translated.
        /// </summary>
        public static string TranslateName(string name, ExtendedNameFormat from, ExtendedNameFormat to)
        {
            try
            {
                var result = new StringBuilder(1024);
                var length = result.Capacity;
                return TranslateNameW(name, from, to, result, ref length) ? result.ToString() : null;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // No secur32 on this system: the name can't be translated.
                return null;
            }
        }

        [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool TranslateNameW(string accountName, ExtendedNameFormat accountNameFormat, ExtendedNameFormat desiredNameFormat, StringBuilder translatedName, ref int size);
    }
}
