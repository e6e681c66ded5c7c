// Stand-in for XmlSettings (not served here): string values by section and key in an XML file, which
// every SetValue saves at once.
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace XmlSettings
{
    public class Settings
    {
        private string path;

        /// <summary>
        /// The file is read on every call, so a missing one is an empty settings file.
        /// </summary>
        public Settings(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Null when the section or key is absent.
        /// </summary>
        public string GetValue(string section, string key)
        {
            XElement value = Find(Load(), section, key);
            return value == null ? null : value.Value;
        }

        public void SetValue(string section, string key, string value)
        {
            XDocument doc = Load();
            XElement element = Find(doc, section, key);
            if (element == null)
            {
                XElement sectionElement = doc.Root.Elements("Section").FirstOrDefault(s => (string)s.Attribute("Name") == section);
                if (sectionElement == null)
                    doc.Root.Add(sectionElement = new XElement("Section", new XAttribute("Name", section)));
                sectionElement.Add(element = new XElement("Value", new XAttribute("Key", key)));
            }
            element.Value = value ?? "";
            doc.Save(path);
        }

        private XDocument Load()
        {
            return File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("Settings"));
        }

        private static XElement Find(XDocument doc, string section, string key)
        {
            return doc.Root.Elements("Section").Where(s => (string)s.Attribute("Name") == section)
                .Elements("Value").FirstOrDefault(v => (string)v.Attribute("Key") == key);
        }
    }
}
