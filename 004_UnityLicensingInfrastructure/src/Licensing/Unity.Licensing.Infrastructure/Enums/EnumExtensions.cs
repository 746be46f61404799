/*
 * Returns the EnumDescriptionAttribute text of an enum value, finding the member's field by the
 * name that ToString yields.
 */
using System;

namespace Unity.Licensing.Infrastructure.Enums
{
    public static class EnumExtensions
    {
        public static string GetDescription(this Enum value)
        {
            var attributes = value
                .GetType()
                .GetField(value.ToString())
                .GetCustomAttributes(typeof(EnumDescriptionAttribute), false) as EnumDescriptionAttribute[];
            // A member without the attribute yields an empty string rather than null.
            if (attributes == null || attributes.Length == 0)
            {
                return string.Empty;
            }

            return attributes[0].StringValue;
        }
    }
}
