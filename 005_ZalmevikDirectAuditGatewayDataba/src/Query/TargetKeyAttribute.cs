using System;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query
{
    /// <summary>
    /// The number and AQL keyword of a target type, for example 1 and "wingui".
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TargetKeyAttribute : Attribute
    {
        public TargetKeyAttribute(int key, string keyword)
        {
            Key = key;
            Keyword = keyword;
        }

        public int Key { get; private set; }

        public string Keyword { get; private set; }

        public static TargetKeyAttribute Get(Type targetType)
        {
            return (TargetKeyAttribute)GetCustomAttribute(targetType, typeof(TargetKeyAttribute));
        }
    }
}
