namespace Zalmevik.DirectAudit.Configuration.Properties
{
    /// <summary>
    /// The program's strings, from Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // Created on first use. The name must match the embedded resource's manifest name,
                // which is the namespace plus the .resx file name.
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("Zalmevik.DirectAudit.Configuration.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static string NOT_IN_DOMAIN_ERROR
        {
            // GetString returns null when the key is missing from the resources.
            get { return ResourceManager.GetString("NOT_IN_DOMAIN_ERROR"); }
        }
    }
}
