namespace HouseClient
{
    /// <summary>The listing's floor and the building's floor count.</summary>
    public class HouseFloor
    {
        public int ProFloor { get; set; }
        public int FloorNum { get; set; }

        public override string ToString()
        {
            return ProFloor + "/" + FloorNum;
        }
    }
}
