namespace Zalmevik.Cfw
{
    /// <summary>
    /// The names under which the product keeps its settings.
    /// </summary>
    public static class ZalmevikCommonSettings
    {
        public const string SOFTWARE = "Software";

        public const string COMPANY_NAME = "Zalmevik";
    }
}
