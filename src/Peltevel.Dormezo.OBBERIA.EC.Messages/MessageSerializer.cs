/*
 * Converts messages to and from XML text with XmlSerializer, keyed on the object's runtime type
 * for writing and on T for reading. The writer omits the XML declaration, so the text starts with
 * the root element, which MessageUtility reads to type the message.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Peltevel.Dormezo.OBBERIA.EC.Messages
{
    /// <summary>
    /// XML form of the messages. The text has no XML declaration and starts with its root element.
    /// </summary>
    public static class MessageSerializer
    {
        public static string Serialize(object message)
        {
            XmlSerializer serializer = new XmlSerializer(message.GetType());
            XmlWriterSettings settings = new XmlWriterSettings { OmitXmlDeclaration = true };
            using (StringWriter text = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(text, settings))
                {
                    serializer.Serialize(writer, message);
                }
                return text.ToString();
            }
        }

        public static T Deserialize<T>(string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(xml))
            {
                // Throws InvalidOperationException when the text is not a T.
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
