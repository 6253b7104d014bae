using System;
using System.Globalization;
using System.Windows.Data;

namespace SmartIntego
{
    /// <summary>A boolean converter that inverts the given value.</summary>
    public sealed class InvertBooleanConverter : IValueConverter
    {
        /// <summary>Called when value is updated from binding source. Converts source e.g. True to resulting e.g. False.</summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxing throws if the binding supplies null or a value that is not a bool, so the
            // source must be a non-null bool.
            return !((bool)value);
        }

        /// <summary>Called when value is updated from binding target (not in use).</summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only. A binding that writes back through this converter throws.
            throw new NotSupportedException();
        }
    }
}
