namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Directory class names of the objects that hold the API's data.
    /// </summary>
    internal static class DalrivikClassNames
    {
        internal const string serviceConnectionPoint = "serviceConnectionPoint";
    }
}
