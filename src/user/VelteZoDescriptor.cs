using System.Collections.Generic;
using System.Xml;

namespace user
{
    /// <summary>
    /// A storage descriptor: a root element with one child element per property.
    /// </summary>
    public class VelteZoDescriptor
    {
        public Dictionary<string, string> Properties = new Dictionary<string, string>();

        public void fromXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                    Properties[node.Name] = node.InnerText;
            }
        }
    }
}
