using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation
{
    /// <summary>
    /// XmlSerializer helpers for the communication DTOs
    /// </summary>
    public static class XmlSerializerEx
    {
        /// <summary>
        /// Serialise to an XML string without the XML declaration (and so without its encoding)
        /// </summary>
        public static string SerializeWithoutUTFEncoding<T>(T value)
        {
            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
            }
            return sb.ToString();
        }

        public static T Deserialize<T>(string s)
        {
            using (StringReader reader = new StringReader(s))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        /// <summary>
        /// Serialise as UTF-8 XML to the stream, leaving the stream open
        /// </summary>
        public static void SerialiseToUTF8Stream<T>(T value, Stream stream)
        {
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
            }
        }

        public static T Deserialize<T>(Stream s)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(s);
        }
    }
}
