/*
 * Attaches a text to an enum member, which GetDescription reads back through reflection.
 */
using System;

namespace Unity.Licensing.Infrastructure.Enums
{
    public sealed class EnumDescriptionAttribute : Attribute
    {
        public EnumDescriptionAttribute(string stringValue)
        {
            StringValue = stringValue;
        }

        public string StringValue { get; set; }
    }
}
