/*
 * Turns a recording-active flag into a toggle button label: true gives the stop label, and false
 * gives the start label.
 */
using Microsoft.Maui.Controls;
using System;
using System.Globalization;

namespace ObdaLia.Converters
{
    public class BoolToStartStopTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value falls through to the start label.
            if (value is bool isServiceActive)
            {
                return isServiceActive ? "Stop Recording" : "Start Recording";
            }
            return "Start Recording";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back is not supported, so only one-way bindings can use this converter.
            throw new NotImplementedException();
        }
    }
}
