namespace HouseClient
{
    /// <summary>An account on a site.</summary>
    public class SiteUser
    {
        public string UserName;
        public string Password;
    }
}
