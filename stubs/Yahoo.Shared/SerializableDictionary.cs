// Stand-in for Yahoo.Shared.SerializableDictionary of the outside library Yahoo.Shared: a Dictionary that
// XmlSerializer can write and read, as <item><key/><value/></item> elements.
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Yahoo.Shared
{
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        static readonly XmlSerializer KeySerializer = new XmlSerializer(typeof(TKey), new XmlRootAttribute("key"));
        static readonly XmlSerializer ValueSerializer = new XmlSerializer(typeof(TValue), new XmlRootAttribute("value"));
        static readonly XmlSerializerNamespaces NoNamespaces = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });

        public XmlSchema GetSchema() { return null; }

        public void ReadXml(XmlReader reader)
        {
            bool empty = reader.IsEmptyElement;
            reader.Read();
            if (empty)
                return;
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                reader.ReadStartElement("item");
                TKey key = (TKey)KeySerializer.Deserialize(reader);
                this[key] = (TValue)ValueSerializer.Deserialize(reader);
                reader.ReadEndElement();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                writer.WriteStartElement("item");
                KeySerializer.Serialize(writer, pair.Key, NoNamespaces);
                ValueSerializer.Serialize(writer, pair.Value, NoNamespaces);
                writer.WriteEndElement();
            }
        }
    }
}
