using HouseSpider.FangCommon;

namespace HouseClient
{
    /// <summary>A photo of the listing, read from LocalImage.</summary>
    public class HouseImage
    {
        public string LocalImage { get; set; }
        public string Title { get; set; }
        public HouseImageEnum ImageType { get; set; }
    }
}
