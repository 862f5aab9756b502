/*
 * Tells whether a pixel of a bound bitmap is transparent. The parameter gives coordinates as
 * "x:y": "3:7" splits into x 3 and y 7, and WpfUtils.IsTransparentPoint answers for that point. A
 * value that is not a BitmapSource, a missing parameter, or one that does not split into exactly
 * two parts gives false.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Markup;
using Yahoo.SharedWPF;
using System.Windows.Media.Imaging;

namespace Yahoo.Messenger.SelreVio
{
    public class PixelIsTransparentConverter : IValueConverter
    {
        public static PixelIsTransparentConverter Instance = new PixelIsTransparentConverter();

        #region IValueConverter Members

        public object Convert(
          object value,
          Type targetType,
          object parameter,
          System.Globalization.CultureInfo culture)
        {
            BitmapSource bmp = value as BitmapSource;

            if (bmp != null)
            {
                string param = parameter as string;
                if (param == null)
                {
                    return false;
                }
                // "3:7:1" splits into three parts and so returns false below.
                string[] coordinates = param.Split(new char[] { ':' });
                if (coordinates.Length != 2)
                {
                    return false;
                }

                // Parts that are not integers make ToInt32 throw rather than return false.
                int x = System.Convert.ToInt32(coordinates[0]);
                int y = System.Convert.ToInt32(coordinates[1]);
                return WpfUtils.IsTransparentPoint(bmp, new Point(x, y)); 
            }


            return false;
        }

        public object ConvertBack(
          object value,
          Type targetType,
          object parameter,
          System.Globalization.CultureInfo culture)
        {
            // Only one direction is supported.
            return null;
        }

        #endregion
    }
}
