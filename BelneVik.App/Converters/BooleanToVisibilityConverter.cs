/*
 * Adapts bool and int binding values for XAML: two converters map bool to Visibility in opposite
 * senses, one inverts a bool, and one tests an int against the ConverterParameter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BelneVik.App.Converters
{
    public sealed class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed true gives Visible; false, null or any non-bool value collapses the
            // element.
            return value is true ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hidden converts back to false just as Collapsed does.
            return value is Visibility v && v == Visibility.Visible;
        }
    }

    public sealed class InverseBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or a non-bool value counts as not true, so the element shows.
            return value is true ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility v && v != Visibility.Visible;
        }
    }

    public sealed class IntEqualsToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not int i) return false;
            if (parameter is null) return false;
            // The parameter is parsed from its string form, so value 2 with parameter "2" gives
            // true, while parameter "x" or a null value gives false.
            return int.TryParse(parameter.ToString(), out var p) && p == i;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the true side writes back, returning the parsed parameter; false returns
            // Binding.DoNothing, so clearing one control leaves the int set by another.
            if (value is true && parameter is not null && int.TryParse(parameter.ToString(), out var p))
                return p;
            return Binding.DoNothing;
        }
    }

    public sealed class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or a non-bool value becomes true.
            return value is true ? false : true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-bool value converts back to false.
            return value is bool b && !b;
        }
    }
}
