namespace HouseSpider.FangCommon
{
    /// <summary>What a photo shows: the floor plan, the rooms, the community.</summary>
    public enum HouseImageEnum
    {
        户型图,
        效果图,
        小区图
    }
}
