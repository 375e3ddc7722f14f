using System.IO;
using System.Xml.Serialization;

namespace PayAtTableService.Handlers
{
    public static class SerializationHandler
    {
        public static string SerializeToXmlString(object value)
        {
            var writer = new StringWriter();
            new XmlSerializer(value.GetType()).Serialize(writer, value);
            return writer.ToString();
        }

        public static T DeSerializeXmlFromString<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }
    }
}
