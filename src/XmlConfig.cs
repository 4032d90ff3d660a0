/*
 * Reads and writes settings sections inside a root Configuration element. Reading loads the whole
 * file once in StartCfgRead; each RetriveCfgItem then selects Configuration/<section> and
 * deserializes that section's inner XML as T. Writing must run StartCfgWrite, then any number of
 * SaveCfgItem calls, then EndCfgWrite, because the writer and its stream exist only between the
 * first and last of these.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace SiemCorrelationEngine
{
    public class XmlConfig
    {
        private const string CFG_FILE_NAME = @"config.xml";
        /// <summary>
        /// Used by the parameterless start methods; StartCfgWrite with a file name replaces it.
        /// </summary>
        private string m_cfgFileName;
        private Stream m_fileWrite;
        private XmlTextWriter m_writer;
        private XmlDocument m_xmlReadDoc;

        public XmlConfig() : this(CFG_FILE_NAME)
        {
        }

        public XmlConfig(string cfgFileName)
        {
            m_cfgFileName = cfgFileName;
        }

        public void StartCfgRead()
        {
            StartCfgRead(m_cfgFileName);
        }

        public void StartCfgRead(string filename)
        {
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException(string.Format("CFG file [{0}] was not found.", filename));
            }

            m_xmlReadDoc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched.
            m_xmlReadDoc.XmlResolver = null;
            m_xmlReadDoc.Load(filename);
        }

        public void StopCfgRead()
        {
        }

        public bool RetriveCfgItem<T>(string secName, out T cfgItem)
        {
            if (m_xmlReadDoc == null)
            {
                // One StartCfgRead can serve reads of any number of sections.
                throw new InvalidOperationException("CFG read was not started.\n");
            }

            XmlNode node;
            try
            {
                // secName becomes part of an XPath expression. An invalid expression is caught and
                // reported as false, the same as a missing section.
                node = m_xmlReadDoc.SelectSingleNode("Configuration/" + secName);
            }
            catch
            {
                cfgItem = default(T);
                return false;
            }

            if (node == null)
            {
                cfgItem = default(T);
                return false;
            }

            // The section's inner XML is the element that SaveCfgItem wrote for the object, which
            // XmlSerializer reads as its root.
            byte[] byteArray = Encoding.UTF8.GetBytes(node.InnerXml);
            var stream = new MemoryStream(byteArray);
            var reader = new XmlTextReader(stream);
            Debug.Assert(stream != null);
            Debug.Assert(reader != null);

            var serializer = new XmlSerializer(typeof (T));
            try
            {
                cfgItem = (T) serializer.Deserialize(reader);
            }
            catch (Exception e)
            {
                // A failed deserialize is only printed to debug output and is reported as false
                // with default(T).
                Debug.Print(e.Message);
                cfgItem = default(T);
                reader.Close();
                return false;
            }

            reader.Close();
            return true;
        }

        /// <summary>
        /// Opens the file on its own. It throws on a missing file or bad data, and the file is
        /// closed either way.
        /// </summary>
        public static bool RetriveCfgItem<T>(string cfgFileName, string secName, out T cfgItem)
        {
            // Reads forward to the first element named secName under the root and deserializes its
            // inner XML; nothing here catches a failure.
            using (Stream stream = File.Open(cfgFileName, FileMode.Open))
            {
                var reader = new XmlTextReader(stream);
                reader.XmlResolver = null;
                var serializer = new XmlSerializer(typeof (T));
                reader.MoveToContent();
                reader.ReadToDescendant(secName);

                string xml = reader.ReadInnerXml();
                var stringStream = new MemoryStream(Encoding.UTF8.GetBytes(xml));

                var secReader = new XmlTextReader(stringStream);
                cfgItem = (T) serializer.Deserialize(secReader);
                secReader.Close();
            }
            return true;
        }

        public void StartCfgWrite()
        {
            // FileMode.Create truncates an existing file, so its old sections are gone once this
            // runs.
            m_fileWrite = File.Open(m_cfgFileName, FileMode.Create);
            m_writer = new XmlTextWriter(m_fileWrite, Encoding.UTF8);
            m_writer.Formatting = Formatting.Indented;
            m_writer.Indentation = 2;
            m_writer.WriteStartDocument();
            m_writer.WriteStartElement("Configuration");
        }

        public void StartCfgWrite(string cfgFileName)
        {
            m_cfgFileName = cfgFileName;
            StartCfgWrite();
        }

        // The end object will automatically converted to object anyway
        public void SaveCfgItem(string secName, object cfgItem)
        {
            // The serializer uses the runtime type, so the section holds that type's XML. A null
            // item throws here before anything is written.
            var xmlSer = new XmlSerializer(cfgItem.GetType());
            m_writer.WriteStartElement(secName);
            xmlSer.Serialize(m_writer, cfgItem);
            m_writer.WriteEndElement();
        }

        /// <summary>
        /// Uses the given type instead of the runtime type; reading must then ask for the same
        /// type.
        /// </summary>
        public void SaveCfgItem(string secName, object cfgItem, Type type)
        {
            var xmlSer = new XmlSerializer(type);
            m_writer.WriteStartElement(secName);
            xmlSer.Serialize(m_writer, cfgItem);
            m_writer.WriteEndElement();
        }

        public void EndCfgWrite()
        {
            // WriteEndDocument closes the Configuration element and any other open element before
            // the writer and the file are closed.
            m_writer.WriteEndDocument();
            m_writer.Close();
            m_fileWrite.Close();
        }
    }
}
