namespace Zalmevik.Cfw.DirectoryServices.ActiveDirectory
{
    /// <summary>
    /// A forest that a forest trusts.
    /// </summary>
    public class ADForestTrustRelation
    {
        public string TargetName { get; set; }
    }
}
