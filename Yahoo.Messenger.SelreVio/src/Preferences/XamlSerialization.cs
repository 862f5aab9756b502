/*
 * Lets an arbitrary WPF object be kept in settings as XAML text. XamlContainer wraps the object.
 * Its type converter turns it into and out of a string, and its IXmlSerializable methods do the
 * same when it is written as an XML element. Both paths go through XamlWriter.Save and
 * XamlReader.Load. A container with no value is written as empty text and read back as a container
 * with no value.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using System.Windows.Markup;
using System.ComponentModel;
using System.Globalization;


namespace Yahoo.Messenger.SelreVio.Preferences
{
    public class XamlContainerConverter : TypeConverter
    {
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(string))
                return true;

            return false; 
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
                return true;

            return false;
        }

        /// <summary>
        /// Serializes the wrapped object to XAML. A container without a value, or any destination
        /// other than string, gives an empty string.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                XamlContainer container = value as XamlContainer;
                if (container.Value != null)
                    return System.Windows.Markup.XamlWriter.Save(container.Value);
           }
            
            return "";
        }

        /// <summary>
        /// An empty string yields a container with no value; any other string must be valid XAML.
        /// Non-string input returns null.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                XamlContainer container = new XamlContainer();
                StringReader sr = new StringReader(value.ToString());
                if (sr.Peek() < 0)
                    return container;
                XmlReader xr = XmlReader.Create(sr);
                container.Value = System.Windows.Markup.XamlReader.Load(xr);
                return container;
            }

            return null;
        }
    }

    [TypeConverter(typeof(XamlContainerConverter))]
    public class XamlContainer : IXmlSerializable
    {
        private object _xamlObject;

        public XamlContainer()
        {
        }

        public XamlContainer(object obj)
        {
            _xamlObject = obj;
        }

        public object Value
        {
            get
            {
                return _xamlObject;
            }
            set
            {
                _xamlObject = value;
            }
        }
        
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the element's text as XAML and leaves Value untouched when the text is empty. It
        /// then consumes the end tag, so the reader is positioned after this element.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            StringReader sr = new StringReader(reader.ReadString());
            if (sr.Peek() >= 0)
            {
                XmlReader xr = XmlReader.Create(sr);
                Value = XamlReader.Load(xr);
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            // The XAML is written as escaped text content, not as nested elements, which is what
            // ReadXml reads back with ReadString.
            if (Value != null)
                writer.WriteString(System.Windows.Markup.XamlWriter.Save(Value));
            else
                writer.WriteString("");
        }
    }
}
