/*
 * Returns the Description text of the member named by a value's ToString; null when no member
 * matches, as with a value formatted as several flag names, or when the member lacks the
 * attribute.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Common
{
    namespace Extensions
    {
        public static class EnumExtension
        {
            public static string GetDescription(this Enum value)
            {
                var memberInfo = value.GetType().GetMember(value.ToString()).FirstOrDefault();
                if (memberInfo == null)
                    return null;

                var attribute = memberInfo.GetCustomAttribute<DescriptionAttribute>();
                return attribute?.Description;
            }
        }
    }
}
