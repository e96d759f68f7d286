namespace Zalmevik.DirectAuthorize.Session.Process.Properties
{
    /// <summary>
    /// The strings of dzsession, from Resources.resx beside this file.
    /// </summary>
    internal static class Resources
    {
        private static readonly global::System.Resources.ResourceManager ResourceManager =
            new global::System.Resources.ResourceManager("Zalmevik.DirectAuthorize.Session.Process.Properties.Resources", typeof(Resources).Assembly);

        internal static string ErrorMaxDesktopsReached
        {
            get { return ResourceManager.GetString("ErrorMaxDesktopsReached"); }
        }
    }
}
