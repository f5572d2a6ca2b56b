using System;
using System.ComponentModel;
using System.Reflection;

namespace RaldaRex.Devices.BioRadio
{
    internal static class EnumHelper
    {
        /// <summary>
        /// The DescriptionAttribute text of an enum value, or its name when it has none.
        /// </summary>
        internal static string GetDescription(Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute attribute = field == null ? null : field.GetCustomAttribute<DescriptionAttribute>();
            return attribute == null ? value.ToString() : attribute.Description;
        }
    }
}
