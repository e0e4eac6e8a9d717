/*
 * A parsed page, over HtmlAgilityPack: the document node as an element.
 */
using HtmlAgilityPack;

namespace Openlab.Utils.Html
{
    public class HtmlDocument : HtmlElement
    {
        private HtmlDocument(HtmlNode node) : base(node) { }

        public static HtmlDocument Create(string html)
        {
            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html ?? string.Empty);
            return new HtmlDocument(doc.DocumentNode);
        }
    }
}
