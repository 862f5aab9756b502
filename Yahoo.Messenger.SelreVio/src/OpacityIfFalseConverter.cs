using System;
using System.Windows;
using System.Windows.Data;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// A converter that converts the Opacity of a control by evaluating the bool.
    /// If the bool is false, returns the Opacity in parameter.
    /// If the bool is true, it returns Opacity 1.
    /// </summary>
    public class OpacityIfFalseConverter : IValueConverter
    {
        public static OpacityIfFalseConverter Instance = new OpacityIfFalseConverter();       
        
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!ConverterUtils.GetBoolFromObject(value))
            {
                return float.Parse(parameter.ToString());
            }

            return 1.0;
        }
        protected static OpacityIfFalseConverter _converter;
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;            
        }

        #endregion
    }
}
