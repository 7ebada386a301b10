/*
 * Deserializes an XDocument into a T with XmlSerializer, reading through the document's own
 * XmlReader.
 */
using System.Xml.Linq;
using System.Xml.Serialization;

namespace NFeServices.Application
{
    public static class Extensions
    {
        public static T toObject<T>(this XDocument doc)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(doc.CreateReader());
        }
    }
}
