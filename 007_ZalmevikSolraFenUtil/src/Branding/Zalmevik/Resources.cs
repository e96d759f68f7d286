namespace Zalmevik.SolraFen.Util.Branding.Zalmevik
{
    /// <summary>
    /// Anchor of the branding resources (Resources.resx beside it): Branding.Resources reads them
    /// through a ResourceManager made from this type.
    /// </summary>
    internal class Resources
    {
    }
}
