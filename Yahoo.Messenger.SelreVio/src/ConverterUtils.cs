/*
 * Value converters for WPF bindings that turn bound values into a user label, a Visibility, a
 * boolean, a formatted date string or an arithmetic result. VisibilityConverter, BooleanConverter
 * and InverseBooleanConverter share the truthiness rule in ConverterUtils, so changing that rule
 * changes all three. Each converter offers a shared static Instance. Every ConvertBack returns
 * null, so none of them converts a target value back to its source.
 */
namespace Yahoo.Messenger.SelreVio
{
    using System;
    using System.Windows.Data;

    internal static class ConverterUtils
    {
        /// <summary>
        /// Truthiness rule: an int is true when non-zero, a string when non-empty, and a bool as
        /// itself. Any other non-null object is true and null is false. Only int is tested
        /// numerically, so a boxed long or double zero counts as true.
        /// </summary>
        public static bool GetBoolFromObject(object value)
        {
            bool b = false;
            if (value is int)
            {
                b = (0) != Convert.ToInt32(value);
            }
            else if (value is String)
            {
                b = "" != Convert.ToString(value);
            }
            else if (value is bool)
            {
                b = Convert.ToBoolean(value);
            }
            else
            {
                if (value != null)
                {
                    b = true;
                }
                else
                {
                    b = false;
                }
            }

            return b;
        }
    }

    public class YahooUserConverter : IValueConverter
    {
        public static YahooUserConverter Instance = new YahooUserConverter();
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            YMAOManaged.YahooUser user = value as YMAOManaged.YahooUser;

            if (user == null) return null;

            // The parameter selects the output form. Only "CloudInParensName" is recognised; any
            // other name falls through to null.
            switch (parameter.ToString())
            {
                case "CloudInParensName":
                    {
                        // When cloudId is the literal compared here, only the id is returned. Any
                        // other cloud is appended, e.g. id "u1" on cloud "abc" gives "u1 (abc
                        // user)".
                        if (user.cloudId == "yahoo")
                            return user.yahooUserId;
                        else
                            return user.yahooUserId + " (" + user.cloudId + " user)";
                    }
                default:
                    break;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    public class VisibilityConverter : IValueConverter
    {
        public static VisibilityConverter Instance = new VisibilityConverter();
        /// <summary>
        /// Shared inverted variant: truthy values collapse and falsy values show.
        /// </summary>
        public static VisibilityConverter InverseInstance = new VisibilityConverter(true);

        bool _isInverse = false;
        public VisibilityConverter()
        {
        }

        public VisibilityConverter(bool bInverse)
            : this()
        {
            IsInverse = bInverse;
        }

        public bool IsInverse
        {
            get { return _isInverse; }
            set { _isInverse = value; }
        }

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool b = ConverterUtils.GetBoolFromObject(value);

            // Inversion is applied to the truthiness before a visibility is chosen, so with
            // IsInverse an empty string yields Visible.
            if (IsInverse) b = !b;

            // Falsy values are Collapsed by default. Passing the string "Hidden" as the parameter
            // gives Hidden instead, which keeps the element's layout space.
            return (b) ? System.Windows.Visibility.Visible : ((string)parameter == "Hidden")?System.Windows.Visibility.Hidden:System.Windows.Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        #endregion
    }

    public class BooleanConverter : IValueConverter
    {
        public static BooleanConverter Instance = new BooleanConverter();
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ConverterUtils.GetBoolFromObject(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        #endregion
    }

    public class InverseBooleanConverter : IValueConverter
    {
        public static InverseBooleanConverter Instance = new InverseBooleanConverter();
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool b = ConverterUtils.GetBoolFromObject(value);
            
            return !b;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        #endregion
    }

    public class DateTimeFormatConverter : IValueConverter
    {
        public static DateTimeFormatConverter Instance = new DateTimeFormatConverter();
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            DateTime d;
            // Strings go through DateTime.TryParse with current-culture rules, not the culture
            // argument. Text that does not parse is returned unchanged, and so are values of any
            // other type, including null.
            if (value is string)
            {
                if (false == DateTime.TryParse((string)value, out d)) return value;
            }
            else if (value is DateTime)
            {
                d = (DateTime)value;
            }
            else if(value is TimeSpan)
            {
                // A TimeSpan is treated as a time of day by adding it to today's midnight, e.g.
                // 1:30 with format "HH:mm" gives "01:30".
                d = DateTime.Today.Add((TimeSpan)value);
            }
            else
            {
                return value;
            }
            // A string parameter is used as the DateTime format string; otherwise the default
            // ToString form is used.
            if (parameter is string)
                return d.ToString((string)parameter);
            else
                return d.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        #endregion
    }

    public class ArithmeticConverter : IValueConverter
    {
        public static ArithmeticConverter Instance = new ArithmeticConverter();
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double val;
            try
            {
                val = System.Convert.ToDouble(value);
            }
            catch
            {
                System.Console.WriteLine("ArithmeticConverter() :  can't convert {0}",value);

                return value;
            }

            if (parameter is string)
            {
                string param = (string)parameter;
                double ret=val;
                double operand;
               // The parameter is one operator character followed by a number, e.g. value 10 with
               // "*1.5" gives 15. If the text after the first character does not parse, the value
               // comes back unchanged but as a double.
               if (Double.TryParse(param.Substring(1), out operand))
                {
                    ret = val;
                    switch (param[0])
                    {
                        case '+': ret = val + operand;
                            break;
                        case '-': ret = val - operand;
                            break;
                        case '*': ret = val * operand;
                            break;
                        // Division by zero is skipped and the original value is kept.
                        case '/': if (operand != 0d)
                            ret = val / operand;
                            break;
                        // An unrecognised operator character adds the operand, so "x3" turns 10
                        // into 13.
                        default: ret = val + operand;
                            break;
                    }
                }
                return ret;
            }
            // Without a string parameter the original object is returned, not the converted
            // double.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
