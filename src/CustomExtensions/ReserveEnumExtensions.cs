/*
 * Returns the text of an enum value's Description attribute. It falls back to the member name when
 * the attribute is absent or the value matches no declared field, and returns an empty string for
 * null.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Resto.Front.Api.MineNor.CustomExtensions
{
    public static class ReserveEnumExtensions
    {
        public static string GetDescription(this Enum value)
        {
            if (value == null)
                return string.Empty;
            string description = value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description;
            return description ?? value.ToString();
        }
    }
}
