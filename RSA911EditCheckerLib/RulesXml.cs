/*
 * Reads one XML rule file into RsaRules. The root Rules element carries RSAVersion and
 * ModifiedDate attributes and holds a single Rule with its element number, data element name and a
 * Conditions list. Each Condition pairs an ErrorMessage attribute with SQL text. A file is loaded
 * through a reader that rejects DTDs, turned back into text, and then deserialized with
 * XmlSerializer. Only ReadRuleXml with setVersion true records the version and date in the static
 * properties.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace RSA911EditCheckerLib
{
    public class RulesXml
    {
        [XmlRoot("Rules")]
        public class RsaRules
        {
            [XmlAttribute("RSAVersion")]
            public string RsaVersion { get; set; }

            [XmlAttribute("ModifiedDate")]
            public string ModifiedDate { get; set; }

            [XmlElement("Rule")]
            public Rule Rule { get; set; }
        }

        public class Rule
        {
            [XmlElement("ElementNumber")]
            public int ElementNumber { get; set; }

            [XmlElement("DataElement")]
            public string DataElement { get; set; }

            [XmlArray("Conditions")]
            public List<Condition> Conditions { get; set; }

            public class Condition
            {
                [XmlAttribute("ErrorMessage")]
                public string ErrorMessage { get; set; }

                [XmlElement("SQL")]
                public string Sql { get; set; }
            }
        }

        /// <summary>
        /// Set only by ReadRuleXml when setVersion is true, so the last such file read determines
        /// the value.
        /// </summary>
        public static string RsaRulesVersion { get; set; }

        public static string RSARulesModifiedDate { get; set; }

        public static RsaRules ReadRuleXml(string file, bool setVersion)
        {
            XElement element = LoadElement(file);

            var rsaRules = DeserializeObject<RsaRules>(Encoding.UTF8, element.ToString());
            if (setVersion)
            {
                RsaRulesVersion = rsaRules.RsaVersion;
                RSARulesModifiedDate = rsaRules.ModifiedDate;
            }
            return rsaRules;
        }

        public static RsaRules ReadServerRuleXml(string file, bool setVersion)
        {
            XElement element = LoadElement(file);

            var rsaRules = DeserializeObject<RsaRules>(Encoding.UTF8, element.ToString());
            return rsaRules;
        }

        private static XElement LoadElement(string file)
        {
            // A document containing a DTD raises an XmlException instead of being processed, and
            // with no resolver no external resources are fetched.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreWhitespace = true
            };
            using (XmlReader reader = XmlReader.Create(file, settings))
            {
                return XElement.Load(reader);
            }
        }

        private static T DeserializeObject<T>(Encoding encoding, string xml)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                byte[] data = StringToByteArray(encoding, xml);
                memoryStream.Write(data, 0, data.Length);
                // Writing leaves the stream position at the end, so the serializer would see no
                // input without this rewind.
                memoryStream.Position = 0;
                using (new System.Xml.XmlTextWriter(memoryStream, encoding))
                {
                    XmlSerializer mySerializer = new XmlSerializer(typeof(T));
                    return (T)mySerializer.Deserialize(memoryStream);
                }
            }
        }

        private static byte[] StringToByteArray(Encoding encoding, string xml)
        {
            return encoding.GetBytes(xml);
        }
    }
}
