namespace HouseClient
{
    using Openlab.Utils.Html;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.CompilerServices;

    public class Lz0830ePost : HousePostBase
    {
        private string loginUrl = "http://2sf.0830e.com/comlog.aspx";
        private HousePostWebPage curPage = null;
        private string Tag = "Lz0830ePost.";
        private string addAreaUrl = "http://2sf.0830e.com/my/distadd.aspx";
        private string sellUrl = "http://2sf.0830e.com/my/addshouse.aspx";
        private string rentUrl = "http://2sf.0830e.com/my/addzhouse.aspx";
        private AreaInfo mArea = null;

        public Lz0830ePost() : base(System.Text.Encoding.UTF8)
        {
        }

        private bool AddArea()
        {
            string body = base.PostHelper.DownloadString(this.addAreaUrl);
            HousePostWebPage page = HousePostWebPage.Create(body);
            page.SetValue("FloName", base.CurrentHouseData.AreaName);
            TextField field = page.GetFieldByName("District");
            page.SetSelectByText(field.Ele, base.CurrentHouseData.Wymc, 0);
            page.SetValue("PointImg", !string.IsNullOrEmpty(base.CurrentHouseData.MapInfo) ? base.CurrentHouseData.MapInfo : "1,2");
            page.SetValue("FAddr", base.CurrentHouseData.Address);
            page.SetValue("ManageMoney", base.CurrentHouseData.PropFee.ToString());
            page.SetValue("OpenTime", base.CurrentHouseData.HouseAge.ToString() + "-1-1");
            string str2 = page.Form.GetAttributeString("action", string.Empty);
            str2 = HousePostBase.GetContextUrl(this.addAreaUrl, str2);
            base.PostHelper.PostForm(str2, this.addAreaUrl, page, null, ref body);
            if (body.Contains("添加成功"))
            {
                return true;
            }
            return false;
        }

        public override bool CheckLogin()
        {
            return base.CheckLogin(this.sellUrl, "名称：");
        }

        private string GetErrorMsg(string body, string tag)
        {
            string msg = null;
            if (string.IsNullOrEmpty(msg) && CrawlHelper.TrySubString(body, "alert('", "'", ref msg))
            {
            }
            if (string.IsNullOrEmpty(msg) && CrawlHelper.TrySubString(body, "alert(\"", "\"", ref msg))
            {
            }
            if (string.IsNullOrEmpty(msg) && CrawlHelper.TrySubString(body, "'msg':'", "'", ref msg))
            {
            }
            if (string.IsNullOrEmpty(msg) && CrawlHelper.TrySubString(body, "Pubfailed(\"", "\"", ref msg))
            {
            }
            if (string.IsNullOrEmpty(msg) && (body.Length < 50))
            {
                msg = body.Trim();
            }
            LogManager.Error(this.Tag + tag + body);
            if (string.IsNullOrEmpty(msg))
            {
                msg = StringResource.FormError;
            }
            return msg;
        }

        private void GetAreaInfo(bool isFrist)
        {
            this.mArea = null;
            string url = HousePostBase.GetContextUrl(base.CurUrl, "/include/xqdatadp.ashx?key=" + Uri.EscapeDataString(base.CurrentHouseData.AreaName));
            string str = base.PostHelper.DownloadString(url, base.CurUrl);
            if (str.Length > 20)
            {
                AreaInfo info = new AreaInfo();
                CrawlHelper.TrySubString(str, "name:'", "'", ref info.Name);
                CrawlHelper.TrySubString(str, "address:'", "'", ref info.Address);
                CrawlHelper.TrySubString(str, "xiaoquid:'", "'", ref info.XiaoquId);
                CrawlHelper.TrySubString(str, "map:'", "'", ref info.Map);
                CrawlHelper.TrySubString(str, "gongjiaoa:'", "'", ref info.Gongjiaoa);
                CrawlHelper.TrySubString(str, "gongjiaob:'", "'", ref info.Gongjiaob);
                CrawlHelper.TrySubString(str, "year:'", "'", ref info.Year);
                CrawlHelper.TrySubString(str, "wuguanfeia:'", "'", ref info.WuguanFeia);
                CrawlHelper.TrySubString(str, "wiguanfeib:'", "'", ref info.WuguanFeib);
                if (!string.IsNullOrEmpty(info.Name))
                {
                    this.mArea = info;
                }
            }
            if (isFrist && this.mArea == null && this.AddArea())
            {
                this.GetAreaInfo(false);
            }
        }

        protected override void LoginProc()
        {
            string body = base.PostHelper.DownloadString(this.loginUrl);
            this.curPage = HousePostWebPage.Create(body);
            this.curPage.SetValue("username", base.CurrentSiteUser.UserName);
            this.curPage.SetValue("userpwd", base.CurrentSiteUser.Password);
            string action = this.curPage.Form.GetAttributeString("action", string.Empty);
            action = HousePostBase.GetContextUrl(this.loginUrl, action);
            base.PostHelper.PostForm(action, this.loginUrl, this.curPage, null, ref body);
            if (body.Contains("发布出售房源") || base.PostHelper.Url.Contains("http://2sf.0830e.com/my/main.aspx"))
            {
                base.LoginCallback(true, string.Empty);
            }
            else
            {
                string str3 = this.GetErrorMsg(body, "LoginProc:");
                base.LoginCallback(false, str3);
            }
        }

        protected override void PostHouseData()
        {
            base.CurUrl = (base.CurrentHouseData.DataType == HouseDataType.Sale) ? this.sellUrl : this.rentUrl;
            string body = base.PostHelper.DownloadString(base.CurUrl, base.CurUrl);
            if (body.Contains("名称："))
            {
                this.GetAreaInfo(true);
                string formHtmlByIndex = HousePostWebPage.GetFormHtmlByIndex(body, 1);
                this.curPage = HousePostWebPage.Create(formHtmlByIndex);
                foreach (HtmlElement element4 in this.curPage.Form.GetElementsByTagName("dl"))
                {
                    string text = element4.Text;
                    if (text.Contains("名称："))
                    {
                        List<HtmlElement> elementsByTagName = element4.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elementsByTagName[0], base.CurrentHouseData.AreaName);
                    }
                    else if (text.Contains("地址："))
                    {
                        List<HtmlElement> list2 = element4.GetElementsByTagName("select");
                        if (this.mArea != null)
                        {
                            this.curPage.SetFieldValue(list2[0], this.mArea.XiaoquId);
                        }
                        else
                        {
                            this.curPage.SetSelectByText(list2[0], base.CurrentHouseData.Wymc, 1);
                        }
                        list2 = element4.GetElementsByTagName("input");
                        if (this.mArea != null)
                        {
                            this.curPage.SetFieldValue(list2[0], this.mArea.Address);
                        }
                        else
                        {
                            this.curPage.SetFieldValue(list2[0], base.CurrentHouseData.Address);
                        }
                    }
                    else if (text.Contains("标点："))
                    {
                        List<HtmlElement> list3 = element4.GetElementsByTagName("input");
                        string point = (this.mArea != null) ? this.mArea.Map : base.CurrentHouseData.MapInfo;
                        this.curPage.SetFieldValue(list3[0], point);
                    }
                    else if (text.Contains("线路："))
                    {
                        List<HtmlElement> list4 = element4.GetElementsByTagName("input");
                        if (this.mArea != null)
                        {
                            this.curPage.SetFieldValue(list4[0], this.mArea.Gongjiaoa);
                            this.curPage.SetFieldValue(list4[1], this.mArea.Gongjiaob);
                        }
                    }
                    else if (text.Contains("日期："))
                    {
                        List<HtmlElement> list5 = element4.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(list5[0], base.CurrentHouseData.HouseAge.ToString());
                    }
                    else if (text.Contains("物管费："))
                    {
                        List<HtmlElement> list6 = element4.GetElementsByTagName("input");
                        if (this.mArea != null)
                        {
                            this.curPage.SetFieldValue(list6[0], this.mArea.WuguanFeia);
                        }
                        else
                        {
                            this.curPage.SetFieldValue(list6[0], base.CurrentHouseData.PropFee.ToString());
                        }
                    }
                    else if (text.Contains("标题："))
                    {
                        List<HtmlElement> list7 = element4.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(list7[0], CrawlHelper.SubString(base.CurrentHouseData.Title, 0x1c));
                    }
                    else if (text.Contains("房型："))
                    {
                        List<HtmlElement> list8 = element4.GetElementsByTagName("select");
                        HouseType houseType = base.CurrentHouseData.HouseType;
                        this.curPage.SetSelectByValue(list8[0], houseType.RoomCount.ToString(), 1);
                        this.curPage.SetSelectByValue(list8[1], houseType.OfficeCount.ToString(), 1);
                        this.curPage.SetSelectByValue(list8[2], houseType.ToiletCount.ToString(), 1);
                        this.curPage.SetSelectByValue(list8[3], houseType.ToiletCount.ToString(), 1);
                        list8 = element4.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(list8[0], base.CurrentHouseData.BuildArea.ToString());
                    }
                    else if (text.Contains("类型："))
                    {
                        List<HtmlElement> list9 = element4.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(list9[0], base.CurrentHouseData.SubTypeName, 1);
                        this.curPage.SetSelectByText(list9[1], "多层", 1);
                        this.curPage.SetSelectByText(list9[2], base.CurrentHouseData.ShortGanjiFitmentType, 1);
                        this.curPage.SetSelectByText(list9[3], base.CurrentHouseData.ShortHouseOri, 1);
                    }
                    else if (text.Contains("楼层："))
                    {
                        List<HtmlElement> list10 = element4.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(list10[0], base.CurrentHouseData.HouseFloor.FloorNum.ToString());
                        this.curPage.SetFieldValue(list10[1], base.CurrentHouseData.HouseFloor.ProFloor.ToString());
                    }
                    else if (text.Contains("产权："))
                    {
                        List<HtmlElement> list11 = element4.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(list11[0], base.CurrentHouseData.Jzjg, 1);
                        this.curPage.SetSelectByText(list11[1], base.CurrentHouseData.IsOverFiveYear ? "双证五年外" : "双证五年内", 1);
                    }
                    else if (text.Contains("售价："))
                    {
                        List<HtmlElement> list12 = element4.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(list12[0], base.CurrentHouseData.Price.ToString());
                        float num = (base.CurrentHouseData.Price * 10000f) / base.CurrentHouseData.BuildArea;
                        this.curPage.SetFieldValue(list12[1], ((int)num).ToString());
                    }
                    else if (text.Contains("租金："))
                    {
                        List<HtmlElement> list13 = element4.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(list13[0], base.CurrentHouseData.Price.ToString());
                    }
                    else if (text.Contains("广告："))
                    {
                        List<HtmlElement> list14 = element4.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(list14[0], string.IsNullOrEmpty(base.CurrentHouseData.RentData.YjhTitle) ? base.CurrentHouseData.Title : base.CurrentHouseData.RentData.YjhTitle);
                    }
                    else if (text.Contains("付款方式："))
                    {
                        List<HtmlElement> list15 = element4.GetElementsByTagName("input");
                        if (base.CurrentHouseData.DataType == HouseDataType.Sale)
                        {
                            string item = "一次付款";
                            if ((base.CurrentHouseData.HouseExtType & 2) == 2)
                            {
                                item = "银行按揭";
                            }
                            this.curPage.SelectedCheckboxByNextText(list15[0], new List<string> { item });
                        }
                        else
                        {
                            string str7 = "月付";
                            switch (base.CurrentHouseData.RentData.Payment.PayNum)
                            {
                                case 3:
                                    str7 = "季度付";
                                    break;

                                case 6:
                                    str7 = "半年付";
                                    break;

                                case 12:
                                    str7 = "年付";
                                    break;
                            }
                            this.curPage.SelectedCheckboxByNextText(list15[0], new List<string> { str7 });
                        }
                    }
                    else if (text.Contains("配套设施："))
                    {
                        List<HtmlElement> list16 = element4.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(list16[0], base.CurrentHouseData.RentData.HouseHaveString);
                    }
                    else if (text.Contains("房源描述："))
                    {
                        List<HtmlElement> list17 = element4.GetElementsByTagName("textarea");
                        this.curPage.SetFieldValue(list17[0], CrawlHelper.SubString(base.CurrentHouseData.ContentText, 0x7d0));
                    }
                }
                this.UploadImages();
                this.curPage.SetValue("phone", base.MobileNo);
                this.curPage.SetValue("name", base.DisplayName);
                string url = this.curPage.Form.GetAttributeString("action", string.Empty);
                if (base.CurrentHouseData.DataType == HouseDataType.Sale)
                {
                    url = "../include/brokerAddSh.aspx";
                }
                else
                {
                    url = "../include/brokerAddZh.aspx";
                }
                url = HousePostBase.GetContextUrl(base.CurUrl, url);
                base.PostHelper.PostForm(url, base.CurUrl, this.curPage, null, ref body);
                if (body.Contains("发布成功"))
                {
                    string houseUrl = null;
                    string message = null;
                    string houseId = null;
                    if (CrawlHelper.TrySubString(body, ".Pubsuccess(\"", "\"", ref houseId))
                    {
                        houseId = HousePostBase.GetContextUrl(base.CurUrl, houseId);
                        message = HouseHelper.Instance.GetUrlParamByName(houseId, "id");
                    }
                    houseId = (base.CurrentHouseData.DataType == HouseDataType.Sale) ? "http://2sf.0830e.com/my/houselist.aspx?htype=1" : "http://2sf.0830e.com/my/houselist.aspx?htype=0";
                    body = base.PostHelper.DownloadString(houseId, houseId);
                    HtmlDocument document = HtmlDocument.Create(body);
                    foreach (HtmlElement element6 in document.GetElementsByTagName("a"))
                    {
                        if (element6.GetAttributeString("href", string.Empty).EndsWith(".html"))
                        {
                            houseUrl = element6.GetAttributeString("href", string.Empty);
                            break;
                        }
                    }
                    base.ItemPostStop(HousePostStatus.Create(true, houseUrl, message));
                }
                else
                {
                    string str11 = this.GetErrorMsg(body, "PostHouseData 2:");
                    base.PostNext(str11);
                }
            }
            else
            {
                string str11 = this.GetErrorMsg(body, "PostHouseData:");
                base.PostNext(str11);
            }
        }

        private void UploadImages()
        {
            string postUrl = "http://img.0830e.com/upload.ashx";
            Dictionary<string, string> postArgs = new Dictionary<string, string>();
            List<HouseImage> allImages = base.CurrentHouseData.AllImages;
            if (allImages.Count > 8)
            {
                allImages = allImages.GetRange(0, 8);
            }
            postArgs["Upload"] = "Submit Query";
            postArgs["sessionid"] = "用户标识符,区别用户 可以使用sessionid 如  cft2yfuyzegbahzetmzbgt45.my.addSHouse";
            foreach (HouseImage image in allImages)
            {
                string str2;
                postArgs["Filename"] = Path.GetFileName(image.LocalImage);
                if ((str2 = base.UploadImage(image, postArgs, null, postUrl, base.CurUrl, "Filedata", "application/octet-stream")).StartsWith("http://"))
                {
                    TextField fieldByName = this.curPage.GetFieldByName("imglist");
                    str2 = str2.Substring(0, str2.LastIndexOf('|'));
                    string fieldValue = str2.Trim() + "|" + image.Title;
                    if ((fieldByName != null) && !string.IsNullOrEmpty(fieldByName.FieldValue))
                    {
                        fieldByName.FieldValue = fieldByName.FieldValue + "," + fieldValue;
                    }
                    else
                    {
                        this.curPage.SetValue("imglist", fieldValue.Replace("_D", string.Empty));
                    }
                }
            }
        }

        private class AreaInfo
        {
            public string Address;
            public string Gongjiaoa;
            public string Gongjiaob;
            public string Map;
            public string Name;
            public string Peitao;
            public string Year;
            public string WuguanFeia;
            public string WuguanFeib;
            public string XiaoquId;
        }
    }
}
