/*
 * Holds four counts of a layout and joins them into one short label.
 */
namespace HouseClient
{
    /// <summary>The layout: rooms, living rooms, kitchens and bathrooms.</summary>
    public class HouseType
    {
        public int RoomCount { get; set; }
        public int OfficeCount { get; set; }
        public int CookroomCount { get; set; }
        public int ToiletCount { get; set; }

        /// <summary>
        /// Each count is followed by its unit char, so counts 3, 2, 1 and 2 give 3室2厅1厨2卫, and a
        /// zero count is kept, as in 0厨.
        /// </summary>
        public override string ToString()
        {
            return RoomCount + "室" + OfficeCount + "厅" + CookroomCount + "厨" + ToiletCount + "卫";
        }
    }
}
