using System;

namespace Zalmevik.SolraFen.Util.AD
{
    public partial class AccessRight
    {
        /// <summary>
        /// Returns the index of the first entry at or after startIndex whose object type and
        /// inherited type both match, or -1 if there is none.
        /// </summary>
        private int FindIndexByObjectType(Guid objectType, Guid inheritedObjectType, int startIndex)
        {
            for (int i = startIndex; i < m_objectTypes.Count; i++)
            {
                if (m_objectTypes[i] == objectType && m_inheritedObjectTypes[i] == inheritedObjectType)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
