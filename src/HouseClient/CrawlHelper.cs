/*
 * String cutting for crawled pages.
 */
namespace Openlab.Utils.Html
{
    public static class CrawlHelper
    {
        /// <summary>Sets result to the text between the first start and the end after it; false when either is missing.</summary>
        public static bool TrySubString(string text, string start, string end, ref string result)
        {
            int from = text.IndexOf(start);
            if (from < 0)
            {
                return false;
            }
            from += start.Length;
            int to = text.IndexOf(end, from);
            if (to < 0)
            {
                return false;
            }
            result = text.Substring(from, to - from);
            return true;
        }

        public static bool ContainsString(string text, string value)
        {
            return text != null && value != null && text.Contains(value);
        }

        /// <summary>text cut to at most maxLength chars.</summary>
        public static string SubString(string text, int maxLength)
        {
            return text == null || text.Length <= maxLength ? text : text.Substring(0, maxLength);
        }
    }
}
