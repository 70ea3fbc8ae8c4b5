/*
 * Two one-way WPF binding converters turn a bool credit flag into display values: one gives a
 * label text and the other a brush color. Neither supports converting back, so they fit only
 * one-way bindings.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ZalnoRix.Helpers
{
    public class BoolToTypeTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any input that is not a bool, including null, falls through to the Unknown label.
            if (value is bool isCredit)
            {
                return isCredit ? "Credit" : "Cash";
            }
            return "Unknown";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class BoolToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a true bool yields red; false, null or a value of any other type yields green.
            if (value is bool isCredit && isCredit)
            {
                return new SolidColorBrush(Color.FromRgb(231, 76, 60));   // Red (#E74C3C)
            }
            return new SolidColorBrush(Color.FromRgb(39, 174, 96));   // Green (#27AE60)
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
