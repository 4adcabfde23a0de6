/*
 * Lets a group of IsChecked bindings share one source value: a control reads as checked when the
 * value equals its converter parameter, and checking it writes that parameter back.
 */
using System;
using System.Windows.Data;

namespace home_file_manager
{
    public class EqualsConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // IsChecked props
            return object.Equals(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool isChecked && isChecked)
            {
                return parameter;
            }

            // Unchecking leaves the source untouched, so the newly checked sibling alone sets the
            // value.
            return Binding.DoNothing;
        }
    }
}
