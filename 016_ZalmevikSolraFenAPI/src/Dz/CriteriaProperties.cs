namespace Zalmevik.SolraFen.API.Dz
{
    /// <summary>
    /// One criterion of a Windows application filter: the properties that the terms joined by
    /// "&&" compare, as ExpressionParser.GetCriteriaList folds them.
    /// </summary>
    internal class CriteriaProperties<T>
    {
        public CriteriaProperties(T propDict)
        {
            PropDict = propDict;
        }

        public T PropDict { get; private set; }
    }
}
