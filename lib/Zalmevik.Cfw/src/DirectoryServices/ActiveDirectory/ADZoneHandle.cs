namespace Zalmevik.Cfw.DirectoryServices.ActiveDirectory
{
    /// <summary>
    /// The handle of a zone object: its distinguished name, as role sources take it.
    /// </summary>
    public class ADZoneHandle
    {
        public ADZoneHandle(DistinguishedName dn)
        {
            DN = dn;
        }

        public DistinguishedName DN { get; private set; }

        public static implicit operator string(ADZoneHandle handle)
        {
            return handle == null ? null : handle.DN.ToString();
        }

        public override string ToString()
        {
            return DN.ToString();
        }
    }
}
