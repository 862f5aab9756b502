using System;
using System.Windows.Data;

namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// Converter class used to convert enum to boolean and vice versa
    /// </summary>
    public class EnumMatchToBooleanConverter : IValueConverter
    {
        public static EnumMatchToBooleanConverter Instance = new EnumMatchToBooleanConverter();

        #region IValueConverter Members

        /// <summary>
        /// Method used to convert an enum to boolean
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || parameter == null)
                return false;

            string checkValue = value.ToString();
            string targetValue = parameter.ToString();

            return checkValue.Equals(targetValue,
                                     StringComparison.InvariantCultureIgnoreCase);

        }

        /// <summary>
        /// Method used to convert a boolean to an enum
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || parameter == null)
                return null;

            bool useValue = (bool)value;
            string targetValue = parameter.ToString();
            if (useValue)
                return Enum.Parse(targetType, targetValue);
            else
                return (null);
           
        }

        #endregion
    }
}
