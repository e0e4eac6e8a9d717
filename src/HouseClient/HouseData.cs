/*
 * A listing as the posters read it. The stored members can be written as an XML file; the others
 * are derived from them.
 */
using System.Collections.Generic;
using Openlab.Utils.Html;

namespace HouseClient
{
    public enum HouseDataType
    {
        HSell = 0,
        Sell = HSell,
        Sale = HSell,
        HRent = 1
    }

    public enum HouseDataSubType
    {
        HHouse,
        HShop,
        HOffice,
        HStore,
        HFactory,
        HGround
    }

    public class HouseData
    {
        private static readonly string[] SubTypeNames = { "住宅", "商铺", "写字楼", "仓库", "厂房", "土地" };

        public HouseData()
        {
            HouseType = new HouseType();
            HouseFloor = new HouseFloor();
            AllImages = new List<HouseImage>();
            RentData = new RentData();
        }

        public HouseDataType DataType { get; set; }
        public HouseDataSubType SubType { get; set; }
        public string Title { get; set; }
        /// <summary>The description as html.</summary>
        public string Content { get; set; }
        /// <summary>Sale: ten thousand yuan; rental: yuan a month.</summary>
        public float Price { get; set; }
        public float BuildArea { get; set; }
        public float UseArea { get; set; }
        /// <summary>The year it was built.</summary>
        public int HouseAge { get; set; }
        /// <summary>Property fee, yuan a square metre a month.</summary>
        public float PropFee { get; set; }
        /// <summary>The community.</summary>
        public string AreaName { get; set; }
        /// <summary>The district.</summary>
        public string Wymc { get; set; }
        /// <summary>The business area.</summary>
        public string CommName { get; set; }
        public string Address { get; set; }
        /// <summary>The map point, "x,y".</summary>
        public string MapInfo { get; set; }
        /// <summary>Orientation, such as 南, 南北 or 朝南.</summary>
        public string HouseOri { get; set; }
        /// <summary>Fitment, such as 毛坯, 简单装修 or 精装修.</summary>
        public string FitmentType { get; set; }
        /// <summary>The building's form, such as 板楼 or 塔楼.</summary>
        public string JZWX { get; set; }
        /// <summary>The property right, such as 商品房.</summary>
        public string Jzjg { get; set; }
        public bool IsOverFiveYear { get; set; }
        /// <summary>Flags; 2: a mortgage is possible.</summary>
        public int HouseExtType { get; set; }
        public HouseType HouseType { get; set; }
        public HouseFloor HouseFloor { get; set; }
        public List<HouseImage> AllImages { get; set; }
        public RentData RentData { get; set; }

        /// <summary>The description's plain text.</summary>
        public string ContentText
        {
            get { return HtmlDocument.Create(Content).Text.Trim(); }
        }

        /// <summary>The orientation without 朝: 朝南 gives 南.</summary>
        public string ShortHouseOri
        {
            get { return (HouseOri ?? string.Empty).Replace("朝", string.Empty); }
        }

        /// <summary>The fitment as two chars: 精装修 gives 精装, 简单装修 gives 简装, 毛坯 stays.</summary>
        public string ShortGanjiFitmentType
        {
            get { return FitmentType != null && FitmentType.EndsWith("装修") ? FitmentType.Substring(0, 1) + "装" : FitmentType; }
        }

        public string SubTypeName
        {
            get { return SubTypeNames[(int)SubType]; }
        }
    }
}
