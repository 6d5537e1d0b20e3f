using System;
using System.Reflection;

namespace KKMLib
{
	public static class EnumExtensions // used to extract Enum string values
	{
		/// <summary>
		/// Returns null when the member lacks StringValueAttribute. A value that matches no named
		/// member gives a null fieldInfo and throws.
		/// </summary>
		public static string GetStringValue(this Enum value)
		{
			// Get the type
			Type type = value.GetType();

			// Get fieldinfo for this type
			FieldInfo fieldInfo = type.GetField(value.ToString());

			// Get the stringvalue attributes
			StringValueAttribute[] attribs = fieldInfo.GetCustomAttributes(
			typeof(StringValueAttribute), false) as StringValueAttribute[];

			// Return the first if there was a match.
			return attribs.Length > 0 ? attribs[0].StringValue : null;
		}
	}
}
