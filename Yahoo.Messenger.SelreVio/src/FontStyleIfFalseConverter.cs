/*
 * Picks a font style from a binding value. When ConverterUtils.GetBoolFromObject reads the value
 * as false, the style named by the parameter, such as "Italic", is parsed; otherwise the result is
 * FontStyles.Normal. ConvertBack always gives null.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// A converter that returns the font style named in the parameter
    /// when the value evaluates to "false", and FontStyles.Normal otherwise.
    /// </summary>
    public class FontStyleIfFalseConverter : IValueConverter
    {
        public static FontStyleIfFalseConverter Instance = new FontStyleIfFalseConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!ConverterUtils.GetBoolFromObject(value))
            {
                if (_converter == null)
                {
                    _converter = new FontStyleConverter();
                }

                // The parameter must be set and must name a style FontStyleConverter can parse.
                return _converter.ConvertFromString(parameter.ToString());
            }
            else
            {
                return FontStyles.Normal;
            }
        }
        /// <summary>
        /// Static, so every instance of this class shares one converter, created on the first false
        /// value.
        /// </summary>
        protected static FontStyleConverter _converter;
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
