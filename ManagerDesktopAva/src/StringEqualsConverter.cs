/*
 * Two one-way binding converters that yield booleans. One reports whether the bound string equals
 * the converter parameter, ignoring case. The other reports whether the bound value is a non-empty
 * string.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace ManagerDesktop.Ava
{
    public class StringEqualsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var str = value as string;
            var param = parameter as string;
            // Non-string values or parameters become null, so two non-strings compare equal and
            // yield true.
            return string.Equals(str, param, StringComparison.OrdinalIgnoreCase);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any binding that writes back gets this exception.
            throw new NotSupportedException("StringEqualsConverter is one-way.");
        }
    }

    public class NonEmptyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var str = value as string;
            // A value that is not a string, such as a number, yields false.
            return str != null && !string.IsNullOrEmpty(str);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("NonEmptyConverter is one-way.");
        }
    }
}
