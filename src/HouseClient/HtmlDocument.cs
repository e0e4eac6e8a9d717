/*
 * A parsed page, over HtmlAgilityPack: the document node as an element.
 */
using HtmlAgilityPack;

namespace Openlab.Utils.Html
{
    public class HtmlDocument : HtmlElement
    {
        static HtmlDocument()
        {
            // Parse a form's fields as its children, as a browser does.
            HtmlNode.ElementsFlags.Remove("form");
        }

        private HtmlDocument(HtmlNode node) : base(node) { }

        public static HtmlDocument Create(string html)
        {
            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html ?? string.Empty);
            return new HtmlDocument(doc.DocumentNode);
        }
    }
}
