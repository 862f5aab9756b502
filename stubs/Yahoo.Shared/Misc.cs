// Stand-ins for small members of the outside library Yahoo.Shared: ZeroArgDelegate, EnumUtils,
// PropertyChangedEventArgsEx and the time-stamping trace listener.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Yahoo.Shared
{
    public delegate void ZeroArgDelegate();

    public static class EnumUtils
    {
        /// <summary>The value's [XmlEnum] name if it has one, else its plain name.</summary>
        public static string ConvertToString(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attrs = field == null ? null : (XmlEnumAttribute[])field.GetCustomAttributes(typeof(XmlEnumAttribute), false);
            return attrs != null && attrs.Length > 0 && attrs[0].Name != null ? attrs[0].Name : value.ToString();
        }
    }

    public class PropertyChangedEventArgsEx<T> : PropertyChangedEventArgs
    {
        public PropertyChangedEventArgsEx(string propertyName, T oldValue, T newValue) : base(propertyName)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }

    /// <summary>A file log that starts each line with the time and is flushed line by line.</summary>
    public class TimeStamperTextWriterTraceListener : TextWriterTraceListener
    {
        public TimeStamperTextWriterTraceListener(string fileName, string name) : base(fileName, name) { }

        public override void WriteLine(string message)
        {
            base.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message);
            Flush();
        }
    }
}
