namespace HouseClient
{
    /// <summary>One listing's outcome: its address and id on the site, or the site's message.</summary>
    public class HousePostStatus
    {
        public bool IsSuccess;
        public string Url;
        public string Id;
        public string Message;

        public static HousePostStatus Create(bool ok, string url, string id)
        {
            return new HousePostStatus { IsSuccess = ok, Url = url, Id = id };
        }
    }
}
