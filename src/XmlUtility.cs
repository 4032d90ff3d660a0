/*
 * String-based XML helpers. SerializeXml writes an object as UTF-8 XML text, DeserializeXml reads
 * it back, and CloneXml chains the two to copy an object through XML, which carries over only what
 * XmlSerializer writes.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace SiemCorrelationEngine
{
    public static class XmlUtility
    {
        /// <summary>
        /// Checks only for null or empty text; the XML is not parsed.
        /// </summary>
        public static bool ValidateXml(string xml)
        {
            if (xml == null)
                return false;

            if (xml == "")
                return false;

            return true;
        }

        public static T DeserializeXml<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            var e = new UTF8Encoding();
            byte[] byteArray = e.GetBytes(xml);
            var stream = new MemoryStream(byteArray);

            return (T)serializer.Deserialize(stream);
        }
        public static string SerializeXml(object obj)
        {
            string retval;
            MemoryStream ms = new MemoryStream();
            var xmlSer = new XmlSerializer(obj.GetType());
            var xmlWriter = new XmlTextWriter(ms, Encoding.UTF8);
            UTF8Encoding enc = new UTF8Encoding();
            xmlSer.Serialize(xmlWriter, obj);
            // The text is decoded from the stream's bytes, and surrounding whitespace is trimmed.
            retval = enc.GetString(ms.ToArray());
            return retval.Trim();
        }

        public static T CloneXml<T>(object obj)
        {
            return DeserializeXml<T>(SerializeXml(obj));
        }
    }
}
