using System.Linq;
using System.Xml.Linq;

namespace Janus.Xml
{
    /// <summary>
    /// An element of an XML document. Children are found by their local name, whatever their namespace.
    /// </summary>
    internal class Element
    {
        private readonly XElement _element;

        private Element(XElement element)
        {
            _element = element;
        }

        public static Element Parse(string xml)
        {
            return new Element(XElement.Parse(xml));
        }

        public Element GetElement(string localName)
        {
            XElement child = _element.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
            return child == null ? null : new Element(child);
        }

        public string GetValueAsString()
        {
            return _element.Value;
        }
    }
}
