namespace Zalmevik.SolraFen.API
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// The type of a containment.
    /// </summary>
    [
    ComVisible(false)
    ]
    public enum ZoneObjectType
    {
        /// <summary>
        /// A container object.
        /// </summary>
        Container,
        /// <summary>
        /// An organizational unit object.
        /// </summary>
        OrganizationalUnit
    }
}
