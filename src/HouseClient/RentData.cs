using System.Collections.Generic;

namespace HouseClient
{
    public enum RentType
    {
        WholeRent,
        ShareRent
    }

    /// <summary>The terms of a rental.</summary>
    public class RentData
    {
        public RentData()
        {
            Payment = new Payment();
            HouseHave = new List<string>();
        }

        public RentType RentType { get; set; }
        public Payment Payment { get; set; }
        /// <summary>The facilities, such as 空调 and 热水器.</summary>
        public List<string> HouseHave { get; set; }
        /// <summary>An advertising title, used instead of Title where a site asks for one.</summary>
        public string YjhTitle { get; set; }

        public string RentTypeString
        {
            get { return RentType == RentType.WholeRent ? "整租" : "合租"; }
        }

        public string HouseHaveString
        {
            get { return string.Join(",", HouseHave); }
        }
    }

    /// <summary>Months of rent paid as deposit and paid at a time.</summary>
    public class Payment
    {
        public int Deposit { get; set; }
        public int PayNum { get; set; }

        public override string ToString()
        {
            return "押" + Deposit + "付" + PayNum;
        }
    }
}
