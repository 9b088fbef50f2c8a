/*
 * Converts a Thickness to its Left value for one-way bindings.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace TALRORO.DriveMapping
{
   /// <summary>
   /// 转换器
   /// </summary>
    public class ThicknessToDoubleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed Thickness; any other value throws.
            return ((Thickness)value).Left;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returning UnsetValue means the target never writes back.
            return DependencyProperty.UnsetValue;
        }
    }
}
