/*
 * Turns a progress value, its maximum and a container width into a fill width for a WPF
 * multi-binding; it works one way only, since ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GamePatcher.Launcher.Converters
{
    public sealed class ProgressToWidthConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 3)
            {
                return 0d;
            }

            double value = values[0] is double v ? v : 0d;
            // A non-double or non-positive maximum falls back to 100; e.g. value 50, maximum 200
            // and width 102 give ratio 0.25 and a fill of 25.
            double maximum = values[1] is double m && m > 0 ? m : 100d;
            double width = values[2] is double w ? w : 0d;

            double ratio = Math.Max(0d, Math.Min(1d, value / maximum));

            // Subtrai a borda do container (2px de padding) para o fundo interno do preenchimento.
            return Math.Max(0d, width - 2d) * ratio;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
