/*
 * Converts a bool to Visibility for one-way bindings: true shows the element, while false or any
 * non-bool value, including null, collapses it.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace WF5220_InstrumentPanel
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool b)
                return b ? Visibility.Visible : Visibility.Collapsed;

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A two-way binding that uses this converter fails whenever the target pushes a value
            // back.
            throw new NotSupportedException();
        }
    }
}
