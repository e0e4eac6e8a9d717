/*
 * Cuts a listing's id out of its address.
 */
namespace Openlab.Utils
{
    public static class HouseIdHelper
    {
        /// <summary>The text between the last start and the first end after it (to the end when there is none).</summary>
        public static string Substring(string url, char start, char end)
        {
            int from = url.LastIndexOf(start) + 1;
            int to = url.IndexOf(end, from);
            return to < 0 ? url.Substring(from) : url.Substring(from, to - from);
        }
    }
}
