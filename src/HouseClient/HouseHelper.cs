/*
 * Reads values out of addresses and script calls.
 */
using System.Collections.Generic;
using System.Text;

namespace HouseClient
{
    public class HouseHelper
    {
        public static readonly HouseHelper Instance = new HouseHelper();

        /// <summary>The value of name in the url's query (the whole url when it has no '?'), or null.</summary>
        public string GetUrlParamByName(string url, string name)
        {
            string query = url.Substring(url.IndexOf('?') + 1);
            foreach (string pair in query.Split('&'))
            {
                int index = pair.IndexOf('=');
                if (index > 0 && pair.Substring(0, index) == name)
                {
                    return pair.Substring(index + 1);
                }
            }
            return null;
        }

        /// <summary>The arguments of the script call in body, each without its quotes.</summary>
        public string[] ParseJsParam(string body, char quote)
        {
            List<string> values = new List<string>();
            int start = body.IndexOf('(') + 1;
            int end = body.LastIndexOf(')');
            if (start == 0 || end < start)
            {
                return values.ToArray();
            }
            StringBuilder value = new StringBuilder();
            bool quoted = false;
            foreach (char c in body.Substring(start, end - start))
            {
                if (c == quote)
                {
                    quoted = !quoted;
                }
                else if (!quoted && c == ',')
                {
                    values.Add(value.ToString());
                    value.Length = 0;
                }
                else if (quoted || !char.IsWhiteSpace(c))
                {
                    value.Append(c);
                }
            }
            values.Add(value.ToString());
            return values.ToArray();
        }
    }
}
