namespace Zalmevik.SolraFen.Util.AD
{
    /// <summary>
    /// The bits of a group's groupType attribute.
    /// </summary>
    public static class GroupType
    {
        public static class GroupScope
        {
            public const int Global = 0x2;
            public const int DomainLocal = 0x4;
        }

        public const uint GroupSecurity = 0x80000000;
    }
}
