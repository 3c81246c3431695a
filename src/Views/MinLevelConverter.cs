using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ReSI.Models;

namespace ReSI.Views
{
    /// <summary>
    /// Shows a log entry only when its severity reaches the chosen minimum level.
    /// </summary>
    public class MinLevelConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values[0] is LoggingSeverity severity && values[1] is LoggingSeverity minimum && severity < minimum
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
