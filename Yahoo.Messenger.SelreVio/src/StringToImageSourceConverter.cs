/*
 * Turns a path or URI string into a bitmap for image bindings. The string becomes a relative or
 * absolute Uri, and BitmapFrame.Create loads it. A value that is not a string, a string no Uri
 * accepts, or a failed load all give null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.IO;
using System.Globalization;

namespace Yahoo.Messenger.SelreVio
{
    public class StringToImageSourceConverter : IValueConverter
    {
        public static StringToImageSourceConverter Instance = new StringToImageSourceConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            BitmapSource result = null;

            Uri uri;
            if (value is string && Uri.TryCreate((string)value, UriKind.RelativeOrAbsolute, out uri))
            {
                try
                {
                    // Any exception thrown while creating the frame is caught below, so the
                    // binding receives null instead of an error.
                    result = BitmapFrame.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.Default);
                }
	            catch (Exception)
                {
                    result = null;
                }
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one direction is supported.
            return null;
        }
    }
}
