/*
 * Posts sale and rent listings to one property site by scripting its web forms: log in, make sure
 * the named residential area exists, fill the listing form, upload images, then submit. LoginProc
 * fills and posts the login form and reports through LoginCallback. PostHouseData runs after
 * login: it looks up the area with GetAreaInfo (which may call AddArea once and retry), fills the
 * listing form row by row, calls UploadImages, posts the form, and reports through ItemPostStop or
 * PostNext. The curPage and mArea fields carry the current form and the looked-up area data
 * between these steps, so the area lookup must come before the form rows are filled.
 */
namespace HouseClient
{
    using Openlab.Utils.Html;
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class Lz0830ePost : HousePostBase
    {
        /// <summary>
        /// Used both as the login page to download and as the referrer and base for resolving the
        /// form's relative action URL.
        /// </summary>
        private string loginUrl = "http://2sf.0830e.com/comlog.aspx";
        /// <summary>
        /// Holds the form being filled: set by LoginProc, then replaced in PostHouseData and
        /// written to by UploadImages, so images must be uploaded after the listing form is
        /// created.
        /// </summary>
        private HousePostWebPage curPage = null;
        /// <summary>
        /// Prefix for log entries written by GetErrorMsg, followed by the step tag passed in.
        /// </summary>
        private string Tag = "Lz0830ePost.";
        private string addAreaUrl = "http://2sf.0830e.com/my/distadd.aspx";
        private string sellUrl = "http://2sf.0830e.com/my/addshouse.aspx";
        private string rentUrl = "http://2sf.0830e.com/my/addzhouse.aspx";
        /// <summary>
        /// Area details from the site's lookup, or null when none was found; PostHouseData falls
        /// back to the house data's own fields whenever this is null.
        /// </summary>
        private AreaInfo mArea = null;

        /// <summary>
        /// Passes UTF-8 to the base class as the text encoding for this site's requests.
        /// </summary>
        public Lz0830ePost() : base(System.Text.Encoding.UTF8)
        {
        }

        /// <summary>
        /// Creates the residential area on the site by filling its add-area form from the current
        /// house data; returns true only when the response contains the site's success text.
        /// </summary>
        private bool AddArea()
        {
            string body = base.PostHelper.DownloadString(this.addAreaUrl);
            HousePostWebPage page = HousePostWebPage.Create(body);
            page.SetValue("FloName", base.CurrentHouseData.AreaName);
            TextField field = page.GetFieldByName("District");
            page.SetSelectByText(field.Ele, base.CurrentHouseData.Wymc, 0);
            // Empty or null MapInfo is replaced by the fixed value "1,2" so the point field is
            // never blank.
            page.SetValue("PointImg", !string.IsNullOrEmpty(base.CurrentHouseData.MapInfo) ? base.CurrentHouseData.MapInfo : "1,2");
            page.SetValue("FAddr", base.CurrentHouseData.Address);
            page.SetValue("ManageMoney", base.CurrentHouseData.PropFee.ToString());
            // Builds a date from the year alone, e.g. HouseAge 2008 gives "2008-1-1".
            page.SetValue("OpenTime", base.CurrentHouseData.HouseAge.ToString() + "-1-1");
            string actionUrl = page.Form.GetAttributeString("action", string.Empty);
            // The form's action may be relative, so it is resolved against the add-area page URL
            // before posting.
            actionUrl = HousePostBase.GetContextUrl(this.addAreaUrl, actionUrl);
            base.PostHelper.PostForm(actionUrl, this.addAreaUrl, page, null, ref body);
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

        /// <summary>
        /// Pulls a readable error from a response by trying, in order, a single-quoted alert, a
        /// double-quoted alert, a 'msg' value and a Pubfailed call; the first non-empty match wins.
        /// A body shorter than 50 characters with no match is used whole, trimmed. The full body is
        /// always logged, and StringResource.FormError is returned when nothing else was found.
        /// </summary>
        private string GetErrorMsg(string body, string tag)
        {
            // msg starts null, so the first lookup always runs.
            string msg = null;
            if (string.IsNullOrEmpty(msg))
            {
                CrawlHelper.TrySubString(body, "alert('", "'", ref msg);
            }
            if (string.IsNullOrEmpty(msg))
            {
                CrawlHelper.TrySubString(body, "alert(\"", "\"", ref msg);
            }
            if (string.IsNullOrEmpty(msg))
            {
                CrawlHelper.TrySubString(body, "'msg':'", "'", ref msg);
            }
            if (string.IsNullOrEmpty(msg))
            {
                CrawlHelper.TrySubString(body, "Pubfailed(\"", "\"", ref msg);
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

        /// <summary>
        /// Queries the site's area lookup by area name and fills mArea from quoted key values in
        /// the response; mArea stays null unless a name is found.
        /// </summary>
        private void GetAreaInfo(bool isFrist)
        {
            // Cleared first so a failed lookup never leaves data from an earlier listing.
            this.mArea = null;
            string url = HousePostBase.GetContextUrl(base.CurUrl, "/include/xqdatadp.ashx?key=" + Uri.EscapeDataString(base.CurrentHouseData.AreaName));
            string body = base.PostHelper.DownloadString(url, base.CurUrl);
            // Responses of 20 characters or fewer are treated as no match and not parsed.
            if (body.Length > 20)
            {
                AreaInfo info = new AreaInfo();
                CrawlHelper.TrySubString(body, "name:'", "'", ref info.Name);
                CrawlHelper.TrySubString(body, "address:'", "'", ref info.Address);
                CrawlHelper.TrySubString(body, "xiaoquid:'", "'", ref info.XiaoquId);
                CrawlHelper.TrySubString(body, "map:'", "'", ref info.Map);
                CrawlHelper.TrySubString(body, "gongjiaoa:'", "'", ref info.Gongjiaoa);
                CrawlHelper.TrySubString(body, "gongjiaob:'", "'", ref info.Gongjiaob);
                CrawlHelper.TrySubString(body, "year:'", "'", ref info.Year);
                CrawlHelper.TrySubString(body, "wuguanfeia:'", "'", ref info.WuguanFeia);
                CrawlHelper.TrySubString(body, "wiguanfeib:'", "'", ref info.WuguanFeib);
                if (!string.IsNullOrEmpty(info.Name))
                {
                    this.mArea = info;
                }
            }
            // Only the first call may create the area and look it up again; the retry passes
            // false, so there is at most one AddArea and one recursive lookup, and mArea stays
            // null if the retry also fails.
            if (isFrist && this.mArea == null && this.AddArea())
            {
                this.GetAreaInfo(false);
            }
        }

        /// <summary>
        /// Downloads the login page, fills username and password into its form, and posts it to the
        /// resolved action URL.
        /// </summary>
        protected override void LoginProc()
        {
            string body = base.PostHelper.DownloadString(this.loginUrl);
            this.curPage = HousePostWebPage.Create(body);
            this.curPage.SetValue("username", base.CurrentSiteUser.UserName);
            this.curPage.SetValue("userpwd", base.CurrentSiteUser.Password);
            string action = this.curPage.Form.GetAttributeString("action", string.Empty);
            action = HousePostBase.GetContextUrl(this.loginUrl, action);
            base.PostHelper.PostForm(action, this.loginUrl, this.curPage, null, ref body);
            // Login counts as successful if the response has the expected menu text or the final
            // URL is the member main page, covering both a direct page and a redirect.
            if (body.Contains("发布出售房源") || base.PostHelper.Url.Contains("http://2sf.0830e.com/my/main.aspx"))
            {
                base.LoginCallback(true, string.Empty);
            }
            else
            {
                string msg = this.GetErrorMsg(body, "LoginProc:");
                base.LoginCallback(false, msg);
            }
        }

        /// <summary>
        /// Chooses the sale or rent form by DataType and stops with an error message if the form's
        /// name label is missing from the page.
        /// </summary>
        protected override void PostHouseData()
        {
            base.CurUrl = (base.CurrentHouseData.DataType == HouseDataType.Sale) ? this.sellUrl : this.rentUrl;
            string body = base.PostHelper.DownloadString(base.CurUrl, base.CurUrl);
            if (body.Contains("名称："))
            {
                // Must run before the rows below, which read mArea.
                this.GetAreaInfo(true);
                // Only the second form on the page (index 1) is used as the listing form.
                string formHtml = HousePostWebPage.GetFormHtmlByIndex(body, 1);
                this.curPage = HousePostWebPage.Create(formHtml);
                // Each dl row is matched by the label text it contains; the else-if order matters
                // because a row takes only the first label it matches. Indexes into elements
                // assume each row has that many inputs or selects.
                foreach (HtmlElement row in this.curPage.Form.GetElementsByTagName("dl"))
                {
                    string text = row.Text;
                    if (text.Contains("名称："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], base.CurrentHouseData.AreaName);
                    }
                    else if (text.Contains("地址："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("select");
                        // A found area supplies the select value by id; otherwise the option is
                        // chosen by the house's own text.
                        if (this.mArea != null)
                        {
                            this.curPage.SetFieldValue(elements[0], this.mArea.XiaoquId);
                        }
                        else
                        {
                            this.curPage.SetSelectByText(elements[0], base.CurrentHouseData.Wymc, 1);
                        }
                        elements = row.GetElementsByTagName("input");
                        if (this.mArea != null)
                        {
                            this.curPage.SetFieldValue(elements[0], this.mArea.Address);
                        }
                        else
                        {
                            this.curPage.SetFieldValue(elements[0], base.CurrentHouseData.Address);
                        }
                    }
                    else if (text.Contains("标点："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("input");
                        string point = (this.mArea != null) ? this.mArea.Map : base.CurrentHouseData.MapInfo;
                        this.curPage.SetFieldValue(elements[0], point);
                    }
                    else if (text.Contains("线路："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("input");
                        // The two route fields are filled only from area data and left as the form
                        // had them otherwise.
                        if (this.mArea != null)
                        {
                            this.curPage.SetFieldValue(elements[0], this.mArea.Gongjiaoa);
                            this.curPage.SetFieldValue(elements[1], this.mArea.Gongjiaob);
                        }
                    }
                    else if (text.Contains("日期："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], base.CurrentHouseData.HouseAge.ToString());
                    }
                    else if (text.Contains("物管费："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("input");
                        if (this.mArea != null)
                        {
                            this.curPage.SetFieldValue(elements[0], this.mArea.WuguanFeia);
                        }
                        else
                        {
                            this.curPage.SetFieldValue(elements[0], base.CurrentHouseData.PropFee.ToString());
                        }
                    }
                    else if (text.Contains("标题："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("input");
                        // The title is cut to 28 by CrawlHelper.SubString.
                        this.curPage.SetFieldValue(elements[0], CrawlHelper.SubString(base.CurrentHouseData.Title, 28));
                    }
                    else if (text.Contains("房型："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("select");
                        HouseType houseType = base.CurrentHouseData.HouseType;
                        this.curPage.SetSelectByValue(elements[0], houseType.RoomCount.ToString(), 1);
                        this.curPage.SetSelectByValue(elements[1], houseType.OfficeCount.ToString(), 1);
                        this.curPage.SetSelectByValue(elements[2], houseType.ToiletCount.ToString(), 1);
                        this.curPage.SetSelectByValue(elements[3], houseType.ToiletCount.ToString(), 1);
                        elements = row.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], base.CurrentHouseData.BuildArea.ToString());
                    }
                    else if (text.Contains("类型："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(elements[0], base.CurrentHouseData.SubTypeName, 1);
                        this.curPage.SetSelectByText(elements[1], "多层", 1);
                        this.curPage.SetSelectByText(elements[2], base.CurrentHouseData.ShortGanjiFitmentType, 1);
                        this.curPage.SetSelectByText(elements[3], base.CurrentHouseData.ShortHouseOri, 1);
                    }
                    else if (text.Contains("楼层："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], base.CurrentHouseData.HouseFloor.FloorNum.ToString());
                        this.curPage.SetFieldValue(elements[1], base.CurrentHouseData.HouseFloor.ProFloor.ToString());
                    }
                    else if (text.Contains("产权："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("select");
                        this.curPage.SetSelectByText(elements[0], base.CurrentHouseData.Jzjg, 1);
                        this.curPage.SetSelectByText(elements[1], base.CurrentHouseData.IsOverFiveYear ? "双证五年外" : "双证五年内", 1);
                    }
                    else if (text.Contains("售价："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], base.CurrentHouseData.Price.ToString());
                        // Unit price is Price × 10000 divided by BuildArea and truncated to int,
                        // e.g. Price 120 and BuildArea 100 give 1200000 / 100 = 12000.
                        float unitPrice = (base.CurrentHouseData.Price * 10000f) / base.CurrentHouseData.BuildArea;
                        this.curPage.SetFieldValue(elements[1], ((int)unitPrice).ToString());
                    }
                    else if (text.Contains("租金："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], base.CurrentHouseData.Price.ToString());
                    }
                    else if (text.Contains("广告："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("input");
                        // Uses the rent data's own title when it has one, else the house title.
                        this.curPage.SetFieldValue(elements[0], string.IsNullOrEmpty(base.CurrentHouseData.RentData.YjhTitle) ? base.CurrentHouseData.Title : base.CurrentHouseData.RentData.YjhTitle);
                    }
                    else if (text.Contains("付款方式："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("input");
                        if (base.CurrentHouseData.DataType == HouseDataType.Sale)
                        {
                            string payment = "一次付款";
                            // Bit value 2 of HouseExtType picks the mortgage option, e.g.
                            // HouseExtType 6 gives 6 & 2 = 2; otherwise the one-time payment
                            // option stays.
                            if ((base.CurrentHouseData.HouseExtType & 2) == 2)
                            {
                                payment = "银行按揭";
                            }
                            this.curPage.SelectedCheckboxByNextText(elements[0], new List<string> { payment });
                        }
                        else
                        {
                            string payment = "月付";
                            // PayNum 3, 6 and 12 pick the quarterly, half-yearly and yearly
                            // options; any other value keeps the monthly default.
                            switch (base.CurrentHouseData.RentData.Payment.PayNum)
                            {
                                case 3:
                                    payment = "季度付";
                                    break;

                                case 6:
                                    payment = "半年付";
                                    break;

                                case 12:
                                    payment = "年付";
                                    break;
                            }
                            this.curPage.SelectedCheckboxByNextText(elements[0], new List<string> { payment });
                        }
                    }
                    else if (text.Contains("配套设施："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("input");
                        this.curPage.SetFieldValue(elements[0], base.CurrentHouseData.RentData.HouseHaveString);
                    }
                    else if (text.Contains("房源描述："))
                    {
                        List<HtmlElement> elements = row.GetElementsByTagName("textarea");
                        // The description is cut to 2000 by CrawlHelper.SubString.
                        this.curPage.SetFieldValue(elements[0], CrawlHelper.SubString(base.CurrentHouseData.ContentText, 2000));
                    }
                }
                // Runs after the rows are filled and before contact fields, adding uploaded image
                // entries to the imglist field of curPage.
                this.UploadImages();
                this.curPage.SetValue("phone", base.MobileNo);
                this.curPage.SetValue("name", base.DisplayName);
                // The action read here is then replaced by a fixed relative handler per listing
                // type, resolved against the current form URL.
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
                // On the success text, the new listing's id is taken from the "id" parameter of
                // the URL inside Pubsuccess, if present.
                if (body.Contains("发布成功"))
                {
                    string houseUrl = null;
                    string houseId = null;
                    string pageUrl = null;
                    if (CrawlHelper.TrySubString(body, ".Pubsuccess(\"", "\"", ref pageUrl))
                    {
                        pageUrl = HousePostBase.GetContextUrl(base.CurUrl, pageUrl);
                        houseId = HouseHelper.Instance.GetUrlParamByName(pageUrl, "id");
                    }
                    // The listing URL is taken separately from the member house list (htype=1 for
                    // sale, 0 for rent): the first link ending in ".html" is used, and houseUrl
                    // stays null if none is found.
                    pageUrl = (base.CurrentHouseData.DataType == HouseDataType.Sale) ? "http://2sf.0830e.com/my/houselist.aspx?htype=1" : "http://2sf.0830e.com/my/houselist.aspx?htype=0";
                    body = base.PostHelper.DownloadString(pageUrl, pageUrl);
                    HtmlDocument document = HtmlDocument.Create(body);
                    foreach (HtmlElement link in document.GetElementsByTagName("a"))
                    {
                        if (link.GetAttributeString("href", string.Empty).EndsWith(".html"))
                        {
                            houseUrl = link.GetAttributeString("href", string.Empty);
                            break;
                        }
                    }
                    base.ItemPostStop(HousePostStatus.Create(true, houseUrl, houseId));
                }
                else
                {
                    // A rejected submit and a missing form both go to PostNext with the extracted
                    // message, differing only in the log tag.
                    string msg = this.GetErrorMsg(body, "PostHouseData 2:");
                    base.PostNext(msg);
                }
            }
            else
            {
                string msg = this.GetErrorMsg(body, "PostHouseData:");
                base.PostNext(msg);
            }
        }

        /// <summary>
        /// Uploads up to eight of the house's images one at a time and records each accepted upload
        /// in the form's imglist field.
        /// </summary>
        private void UploadImages()
        {
            string postUrl = "http://img.0830e.com/upload.ashx";
            Dictionary<string, string> postArgs = new Dictionary<string, string>();
            List<HouseImage> allImages = base.CurrentHouseData.AllImages;
            // Extra images are dropped, e.g. 11 images leave the first 8.
            if (allImages.Count > 8)
            {
                allImages = allImages.GetRange(0, 8);
            }
            postArgs["Upload"] = "Submit Query";
            postArgs["sessionid"] = "用户标识符,区别用户 可以使用sessionid 如  cft2yfuyzegbahzetmzbgt45.my.addSHouse";
            foreach (HouseImage image in allImages)
            {
                // The same postArgs dictionary is reused, so only Filename changes between
                // uploads.
                postArgs["Filename"] = Path.GetFileName(image.LocalImage);
                string uploadResult = base.UploadImage(image, postArgs, null, postUrl, base.CurUrl, "Filedata", "application/octet-stream");
                if (uploadResult.StartsWith("http://"))
                {
                    TextField imgListField = this.curPage.GetFieldByName("imglist");
                    // Keeps the text before the last '|' of the result, then appends '|' and the
                    // image title, so a result of the form url|extra becomes url|title.
                    uploadResult = uploadResult.Substring(0, uploadResult.LastIndexOf('|'));
                    string fieldValue = uploadResult.Trim() + "|" + image.Title;
                    // Later images are appended to the existing value with a comma; the first
                    // image, or any image when the field is missing or empty, is set via SetValue
                    // with every "_D" removed.
                    if ((imgListField != null) && !string.IsNullOrEmpty(imgListField.FieldValue))
                    {
                        imgListField.FieldValue = imgListField.FieldValue + "," + fieldValue;
                    }
                    else
                    {
                        this.curPage.SetValue("imglist", fieldValue.Replace("_D", string.Empty));
                    }
                }
            }
        }

        /// <summary>
        /// Plain holder for the values parsed from the area lookup; each field stays null when its
        /// key is absent from the response.
        /// </summary>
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
