/*
 * Converts between font sizes in points and device-independent sizes at a 3:4 ratio. Convert
 * divides by 0.75 (12 points → 16) unless the parameter is "inv", and ConvertBack multiplies by
 * 0.75 (16 → 12).
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;

namespace Yahoo.Messenger.SelreVio
{
    public class FontPointsToSizeConverter : IValueConverter
    {
        public static FontPointsToSizeConverter Instance = new FontPointsToSizeConverter();
        /// <summary>
        /// Points per device-independent unit.
        /// </summary>
        const double SIZE_TO_POINTS = 3.0 / 4;  // see http://stackoverflow.com/questions/487073/font-size-conversion-in-c-sharp

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                double nValue = System.Convert.ToDouble(value);

                if ((parameter is string) && (((string)parameter) == "inv"))
                {
                    return ConvertSizeToPoints(nValue);
                }
                else
                {
                    return ConvertPointsToSize(nValue);
                }
            }
            catch
            {

            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                return ConvertSizeToPoints(System.Convert.ToDouble(value));
            }
            catch
            {
            }
            return value;
        }

        private double ConvertPointsToSize(double points)
        {
            return points / SIZE_TO_POINTS;
        }

        private int ConvertSizeToPoints(double size)
        {
            // The result is rounded to a whole point: size 13 gives 9.75 and returns 10.
            return System.Convert.ToInt32(size * SIZE_TO_POINTS);
        }
    }
}
