// Stand-in for the host's WPF value converters used by the plug-ins' wizard views (the host
// program is not part of this project).
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Finkit.ManicTime.Shared.Converters
{
    /// <summary>False is hidden; with the Inverted parameter, true is hidden.</summary>
    public class BoolToVisiblityConverter : IValueConverter
    {
        public static readonly object Inverted = new();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is true != (parameter == Inverted) ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is Visibility.Visible != (parameter == Inverted);
    }
}
