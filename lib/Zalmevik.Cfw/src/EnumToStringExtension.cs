using System;
using System.ComponentModel;
using System.Reflection;

namespace Zalmevik.Cfw
{
    /// <summary>
    /// Gives an enum value's display text: its Description attribute where it has one, else its
    /// name.
    /// </summary>
    public static class EnumToStringExtension
    {
        public static string EnumToString(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute description = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return description != null ? description.Description : value.ToString();
        }
    }
}
