using System.Xml;
using System.Xml.Linq;

namespace xmlhelper
{
    /// <summary>
    /// Converts between the two XML object models. GetXmlNode gives a document that holds the
    /// element, so the element is found as a child of the returned node.
    /// </summary>
    public static class XMLExtensions
    {
        public static XElement GetXElement(this XmlNode node)
        {
            using (XmlNodeReader reader = new XmlNodeReader(node))
            {
                reader.MoveToContent();
                return XElement.Load(reader);
            }
        }

        public static XmlNode GetXmlNode(this XElement element)
        {
            XmlDocument doc = new XmlDocument();
            using (XmlReader reader = element.CreateReader())
            {
                doc.Load(reader);
            }
            return doc;
        }
    }
}
