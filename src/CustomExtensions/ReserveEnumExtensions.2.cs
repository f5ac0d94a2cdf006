/*
 * Turns an enum value into its DescriptionAttribute text. It falls back to the member name, or
 * returns an empty string for null.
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

            // A value with no matching field, such as an undefined number, makes GetField return
            // null, so the name text is returned.
            DescriptionAttribute attribute = value.GetType()
                .GetField(value.ToString())?
                .GetCustomAttribute<DescriptionAttribute>();

            return attribute?.Description ?? value.ToString();
        }
    }
}
