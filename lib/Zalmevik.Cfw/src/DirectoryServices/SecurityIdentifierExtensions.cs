using System.Security.Principal;

namespace Zalmevik.Cfw.DirectoryServices
{
    /// <summary>
    /// Account names of SIDs.
    /// </summary>
    public static class SecurityIdentifierExtensions
    {
        /// <summary>
        /// DOMAIN\name of the SID.
        /// </summary>
        public static SamName GetSamName(this SecurityIdentifier sid)
        {
            var name = NameFormats.GetAccountName(sid);
            if (string.IsNullOrEmpty(name))
                throw new IdentityNotMappedException(SafeFormat.Format("No account has the SID {0}", sid));
            return new SamName(name);
        }
    }
}
