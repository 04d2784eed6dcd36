/*
 * Enum helpers: one reads a member's DescriptionAttribute text, and the other casts a raw value to
 * an enum or falls back to a default.
 */
using System;
using System.ComponentModel;

namespace SdkInternal
{
    internal class EnumEx
    {
        internal static string GetValueDescription<TEnum>(TEnum enumValue)
        {
            // Looks the member up by the name ToString gives; an empty string is returned when the
            // member has no DescriptionAttribute.
            var fieldInfo = typeof(TEnum).GetField(enumValue.ToString());
            var descriptionAttribute = (DescriptionAttribute)Attribute.GetCustomAttribute(fieldInfo, typeof(DescriptionAttribute));

            if (descriptionAttribute == null)
            {
                return "";
            }
            else
            {
                return descriptionAttribute.Description;
            }
        }

        internal static TEnum TryConvertWithDefault<TUnderlyingType, TEnum>(TUnderlyingType value, TEnum enumDefaultValue)
        {
            // An undefined underlying value, such as 7 for an enum defining only 0 and 1, returns
            // enumDefaultValue.
            if (Enum.IsDefined(typeof(TEnum), value))
            {
                return (TEnum)(object)value;
            }
            else
            {
                return enumDefaultValue;
            }
        }
    }
}
