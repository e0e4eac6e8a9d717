/*
 * An element of a parsed page, over HtmlAgilityPack.
 */
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace Openlab.Utils.Html
{
    public class HtmlElement
    {
        public HtmlElement(HtmlNode node)
        {
            Node = node;
        }

        public HtmlNode Node { get; private set; }

        public string CssClass
        {
            get { return GetAttributeString("class", string.Empty); }
        }

        /// <summary>The decoded inner text.</summary>
        public string Text
        {
            // DeEntitize turns entities such as &amp; into their chars. InnerText joins the text
            // of all descendants.
            get { return HtmlEntity.DeEntitize(Node.InnerText); }
        }

        public List<HtmlElement> GetElementsByTagName(string tag)
        {
            // Descendants walks the whole subtree in document order. Each call wraps new
            // HtmlElement objects, so compare elements by Node.
            return Node.Descendants(tag).Select(n => new HtmlElement(n)).ToList();
        }

        public string GetAttributeString(string name, string defaultValue)
        {
            HtmlAttribute attribute = Node.Attributes[name];
            // An attribute that is present but empty gives the empty string, not defaultValue. The
            // value is decoded like Text.
            return attribute == null ? defaultValue : HtmlEntity.DeEntitize(attribute.Value);
        }
    }
}
