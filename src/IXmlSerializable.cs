/*
 * Objects with an Id that save to and load from an XmlElement.
 */
using System.Xml;

namespace PrintFaxProcessor
{
    public interface IXmlSerializable
    {
        string Id { get; }
        void Serialize(XmlElement elem);
        void Deserialize(XmlElement elem);
    }
}
