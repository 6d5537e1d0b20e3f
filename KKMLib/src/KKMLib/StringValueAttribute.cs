/*
 * Attribute that attaches a fixed string to a field, such as an enum member.
 */
using System;

namespace KKMLib
{
    /// <summary>
    /// Строковое значение элемента перечисления (EnumExtensions.GetStringValue)
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public string StringValue { get; }

        public StringValueAttribute(string value)
        {
            StringValue = value;
        }
    }
}
