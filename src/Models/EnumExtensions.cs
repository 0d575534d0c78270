/*
 * Gives enum values a display text taken from their Description attribute.
 */
using System;
using System.ComponentModel;

namespace LanmeLia.Models
{
    public static class EnumExtensions
    {
        public static string GetDescription(this Enum value)
        {
            // GetField finds no field for undefined or combined values, so those fall back to
            // ToString.
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
            return attribute?.Description ?? value.ToString();
        }
    }
}
