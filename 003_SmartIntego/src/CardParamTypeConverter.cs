/*
 * Maps short card type codes to display names for WPF bindings and back again. Unknown strings
 * pass through unchanged, and non-string values become null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SmartIntego
{
	public sealed class CardParamTypeConverter : IValueConverter
	{
		internal static string Convert(string value)
		{
			switch (value)
			{
			case "MIFARE": return "MIFARE CLASSIC";
			case "DESFIRE": return "MIFARE DESFIRE";
			case "MIFAREPLUS": return "MIFARE PLUS";
			default: return value;
			}
		}
		public object Convert(object value, Type targetType, object param, CultureInfo culture)
		{
			if (value is string v) return Convert(v);
			return null;
		}
		/// <summary>
		/// This undoes each of the three forward mappings, so "MIFARE PLUS" returns to
		/// "MIFAREPLUS".
		/// </summary>
		public object ConvertBack(object value, Type targetType, object param, CultureInfo culture)
		{
			if (value is string v)
			{
				switch (v)
				{
				case "MIFARE CLASSIC": return "MIFARE";
				case "MIFARE DESFIRE": return "DESFIRE";
				case "MIFARE PLUS": return "MIFAREPLUS";
				default: return v;
				}
			}
			return null;
		}
	}
}
