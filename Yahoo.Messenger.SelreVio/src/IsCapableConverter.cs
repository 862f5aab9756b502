using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// A converter that will return a "true" value if all bits of the capability
    /// named in the parameter are set in the value
    /// </summary>
    public class IsCapableConverter : IValueConverter
    {
        public static IsCapableConverter Instance = new IsCapableConverter();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ulong captocheck = (ulong)(YMAOManaged.Capabilities)Enum.Parse((typeof(YMAOManaged.Capabilities)),(string)parameter);
            ulong currentCaps = (ulong)value;
            
            return ((captocheck & currentCaps) == captocheck);
        }
        protected static IsCapableConverter _converter;
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// A converter to execute a C# format query
    /// </summary>
    public class StringFormatConverter : IMultiValueConverter
    {
        public static StringFormatConverter Instance = new StringFormatConverter();        
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return String.Format((string)parameter, values);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
