/*
 * Returns an enum value's Description attribute text, or its ToString name when there is none, as
 * for combined flag values, which match no single field.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace EVVOLOR.Base.Extensions
{
    public static class EnumHelper
    {
        public static string GetEnumDescription(this Enum value)
        {
            DescriptionAttribute[] attributes = value?.GetType().GetField(value.ToString())?.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];

            if (attributes != null && attributes.Any())
                return attributes.First().Description;

            return value.ToString();
        }
    }
}
