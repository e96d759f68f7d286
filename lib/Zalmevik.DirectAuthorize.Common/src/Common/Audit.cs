using Zalmevik.Cfw.DirectoryServices;

namespace Zalmevik.DirectAuthorize.Common
{
    /// <summary>
    /// Names as the audit trail records them.
    /// </summary>
    public static class Audit
    {
        /// <summary>
        /// The user principal name of a DOMAIN\name account, or the name as given when it has none.
        /// </summary>
        public static string TranslateUserName(string samName)
        {
            return NameFormats.TranslateName(samName, NameFormats.ExtendedNameFormat.NT4, NameFormats.ExtendedNameFormat.UserPrincipal) ?? samName;
        }
    }
}
