using System.Collections.Generic;
using System.Security.Principal;

namespace Zalmevik.SolraFen.Util.AD
{
    /// <summary>
    /// Remembers the token groups read for each trustee, so a series of access checks for one
    /// trustee reads its groups from the directory once.
    /// </summary>
    public class AccessCheckCache
    {
        private readonly Dictionary<string, SecurityIdentifier[]> m_tokenGroups = new Dictionary<string, SecurityIdentifier[]>();

        internal bool TryGetTokenGroups(string trustee, out SecurityIdentifier[] tokenGroups)
        {
            return m_tokenGroups.TryGetValue(trustee, out tokenGroups);
        }

        internal void SetTokenGroups(string trustee, SecurityIdentifier[] tokenGroups)
        {
            m_tokenGroups[trustee] = tokenGroups;
        }
    }
}
