/*
 * Publishes one listing through a classified site's member forms. LoginProc fills the login form
 * and reports the outcome through LoginCallback. PostHouseData picks an add-listing URL from the
 * listing's sub-type and whether it is a sale or rental, and uploads up to five photos. It turns
 * each returned image path into an img tag in the description, fills the form row by row by
 * matching label text, and submits. On success it reads the member's listing page for the new
 * address and id. Every failure passes a message from GetErrorMsg to LoginCallback or PostNext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using Openlab.Utils;
using Openlab.Utils.Html;

namespace HouseClient
{
    /// <summary>
    /// Overrides LoginProc, CheckLogin and PostHouseData of HousePostBase. The base supplies
    /// PostHelper, CurrentSiteUser, CurrentHouseData, CurUrl and the callbacks used here.
    /// </summary>
    public class Life0834Post : HousePostBase
    {
        #region 常量

        /// <summary>
        /// The login form's action attribute is resolved against this address, so a relative action
        /// still reaches the right page.
        /// </summary>
        private string loginUrl = "http://www.0834life.com/e/member/login/";
        private string Tag = "Life0834Post.";

        /// <summary>
        /// These add-listing URLs share one query and differ only in classid, which the photo
        /// upload later reads back out of CurUrl. Homes, shops and offices have separate sale and
        /// rent URLs, while stores, factories and land each use one URL for both.
        /// </summary>
        private string sellUrl = "http://www.0834life.com/e/DoInfo/AddInfo.php?mid=21&enews=MAddInfo&classid=3&Submit=添加信息";
        private string rentUrl = "http://www.0834life.com/e/DoInfo/AddInfo.php?mid=21&enews=MAddInfo&classid=2&Submit=添加信息";
        private string shopSellUrl = "http://www.0834life.com/e/DoInfo/AddInfo.php?mid=21&enews=MAddInfo&classid=4&Submit=添加信息";
        private string shopRentUrl = "http://www.0834life.com/e/DoInfo/AddInfo.php?mid=21&enews=MAddInfo&classid=5&Submit=添加信息";
        private string officeSellUrl = "http://www.0834life.com/e/DoInfo/AddInfo.php?mid=21&enews=MAddInfo&classid=6&Submit=添加信息";
        private string officeRentUrl = "http://www.0834life.com/e/DoInfo/AddInfo.php?mid=21&enews=MAddInfo&classid=7&Submit=添加信息";
        private string storeUrl = "http://www.0834life.com/e/DoInfo/AddInfo.php?mid=21&enews=MAddInfo&classid=8&Submit=添加信息";
        private string factoryUrl = "http://www.0834life.com/e/DoInfo/AddInfo.php?mid=21&enews=MAddInfo&classid=21&Submit=添加信息";
        private string groundUrl = "http://www.0834life.com/e/DoInfo/AddInfo.php?mid=21&enews=MAddInfo&classid=23&Submit=添加信息";
        #endregion

        public Life0834Post() : base(Encoding.UTF8) { }

        /// <summary>
        /// Parsed form of the page in hand. LoginProc and PostHouseData each replace it with a
        /// freshly downloaded page before setting fields, so no values carry over from login into
        /// the listing form.
        /// </summary>
        HousePostWebPage curPage = null;
        protected override void LoginProc()
        {
            string body = PostHelper.DownloadString(loginUrl) ;
            curPage = HousePostWebPage.Create(body);
            // Values are set on the downloaded form itself, so any hidden fields already on the
            // page are posted along with the credentials.
            curPage.SetValue("username", CurrentSiteUser.UserName);
            curPage.SetValue("password", CurrentSiteUser.Password);
            string actionUrl = GetContextUrl(loginUrl, curPage.Form.GetAttributeString("action", string.Empty));
            PostHelper.PostForm(actionUrl, curPage,out body);
            // Only the literal success text counts as a login. Any other response is treated as a
            // failure and searched for a message.
            if (body.Contains("登录成功"))
            {
                LoginCallback(true, string.Empty);
            }
            else
            {
                string msg = GetErrorMsg(body, "LoginProc:");
                LoginCallback(false, msg);
            }
        }

        /// <summary>
        /// Logs the full response under the class and caller tags, then looks for a message in
        /// three steps. First it takes the first div whose class is exactly "message" or contains
        /// "tipm_botmsg". If there is none, it takes the text of the first b element. Last, it
        /// falls back to StringResource.FormError. For example, a page with no such div whose first
        /// b reads "X" returns "X".
        /// </summary>
        private string GetErrorMsg(string body, string tag)
        {
            LogManager.Error(Tag + tag + ":" + body);
            HtmlDocument doc = HtmlDocument.Create(body);
            string errorMsg = null;
            foreach (HtmlElement div in doc.GetElementsByTagName("div"))
            {
                if (div.CssClass == "message" || CrawlHelper.ContainsString(div.CssClass, "tipm_botmsg"))
                {
                    // Removing newlines keeps the message on one line for the callbacks, and the
                    // second Trim clears spaces left at the ends.
                    errorMsg = div.Text.Trim().Replace("\n", "").Trim();
                    break;
                }
            }
            if (!string.IsNullOrEmpty(errorMsg))
            {
                return errorMsg;
            }
            List<HtmlElement> errorElements = doc.GetElementsByTagName("b");
            if (errorElements.Count > 0)
            {
                errorMsg = errorElements[0].Text.Trim();
            }
            if (string.IsNullOrEmpty(errorMsg))
            {
                errorMsg = StringResource.FormError;
            }
            return errorMsg;
        }
        public override bool CheckLogin()
        {
            // The session counts as logged in when the home-sale add form, which carries the title
            // label, can be loaded with the current cookies.
            return base.CheckLogin(sellUrl, "信息标题");
        }

        protected override void PostHouseData()
        {
            // Factory, land and store listings always use their single URL whether sold or rented.
            // Office and shop listings split on HSell. Every other sub-type uses the plain home
            // URLs, where anything that is not HSell is posted as a rental.
            if (CurrentHouseData.SubType == HouseDataSubType.HFactory)
            {
                CurUrl = factoryUrl;
            }
            else if (CurrentHouseData.SubType == HouseDataSubType.HGround)
            {
                CurUrl = groundUrl;
            }
            else if (CurrentHouseData.SubType == HouseDataSubType.HStore)
            {
                CurUrl = storeUrl;
            }
            else if (CurrentHouseData.SubType == HouseDataSubType.HOffice)
            {
                if (CurrentHouseData.DataType == HouseDataType.HSell)
                {
                    CurUrl = officeSellUrl;
                }
                else
                {
                    CurUrl = officeRentUrl;
                }
            }
            else if (CurrentHouseData.SubType == HouseDataSubType.HShop)
            {
                if (CurrentHouseData.DataType == HouseDataType.HSell)
                {
                    CurUrl = shopSellUrl;
                }
                else
                {
                    CurUrl = shopRentUrl;
                }
            }
            else
            {
                if (CurrentHouseData.DataType == HouseDataType.HSell)
                {
                    CurUrl = sellUrl;
                }
                else
                {
                    CurUrl = rentUrl;
                }
            }
            // CurUrl is also sent as the referrer. A page without the title label is not the add
            // form, so it goes straight to error handling.
            string body = PostHelper.DownloadString(CurUrl, CurUrl);
            if (body.Contains("信息标题"))
            {
                curPage = HousePostWebPage.Create(body);
                List<HouseImage> images = CurrentHouseData.AllImages;
                // Only the first five images are uploaded; for example, eight photos keep indices
                // 0 to 4 and drop the other three.
                if (images.Count > 5)
                {
                    images = images.GetRange(0, 5);
                }
                string uploadActionUrl = "http://www.0834life.com/e/DoInfo/ecms.php";
                Dictionary<string, string> uploadValues = new Dictionary<string, string>();
                // The upload uses the same classid as the chosen form; for example, the home-sale
                // URL gives "3".
                uploadValues["classid"] = HouseHelper.Instance.GetUrlParamByName(CurUrl, "classid");
                TextField filepassField = curPage.GetFieldByName("filepass");

                // filepass is read from the form's own field so the uploads match this form. The
                // fixed value is used only when the page has no such field.
                string filepass = filepassField != null ? filepassField.FieldValue : "1410565427";
                uploadValues["filepass"] = filepass;
                uploadValues["enews"] = "MEditorTranFile";
                uploadValues["type"] = "1";
                uploadValues["doing"] = "0";
                uploadValues["tranfrom"] = "1";
                uploadValues["InstanceName"] = "smalltext";
                uploadValues["Submit2"] = "上传";
                StringBuilder imageContent = new StringBuilder();
                foreach (HouseImage item in images)
                {
                    // Each photo is posted as the multipart field "file" with type image/jpeg,
                    // with the add form as referrer. A response without OnUploadCompleted is
                    // skipped without an error, and the listing is still posted with fewer
                    // pictures.
                    string imageBody = UploadImage(item, uploadValues, null,uploadActionUrl,CurUrl,"file","image/jpeg");
                    if (imageBody.Contains("OnUploadCompleted"))
                    {
                        // The callback text is split on single quotes, and element 1 is used as
                        // the uploaded image's src.
                        string[] callbackArgs = HouseHelper.Instance.ParseJsParam(imageBody, '\'');
                        // Each photo becomes a 500x400 img tag followed by its title as a caption.
                        // The collected tags are appended to the description below.
                        imageContent.Append("<img width='500' height='400' title='" + item.Title + "' src='" + callbackArgs[1] + "' /><br />" + item.Title + "<br />");
                    }
                }
                // Fields are located by each table row's label text rather than by input names. A
                // row whose text matches several labels is handled only by the first branch in
                // this chain. Every matched row must contain at least one input or select, since
                // elements[0] is read without a check.
                foreach (HtmlElement fieldelement in curPage.Form.GetElementsByTagName("tr"))
                {
                    string text = fieldelement.Text;
                    if(text.Contains("信息标题"))
                    {
                        List<HtmlElement> elements = fieldelement.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], CurrentHouseData.Title);
                    }
                    else if (text.Contains("所在地区"))
                    {
                        List<HtmlElement> elements = fieldelement.GetElementsByTagName("select");
                        curPage.SetSelectByText(elements[0], CurrentHouseData.Wymc, 0);
                    }
                    else if (text.Contains("身份"))
                    {
                        // The existing senfeng entry is removed before the fixed value is set, so
                        // the form carries only that value.
                        curPage.Remove("senfeng");
                        curPage.SetValue("senfeng", "经纪人");
                    }
                    else if (text.Contains("户型-室"))
                    {
                        List<HtmlElement> elements = fieldelement.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], CurrentHouseData.HouseType.RoomCount.ToString());
                    }
                    else if (text.Contains("户型-厅"))
                    {
                        List<HtmlElement> elements = fieldelement.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], CurrentHouseData.HouseType.OfficeCount.ToString());
                    }
                    else if (text.Contains("户型-卫"))
                    {
                        List<HtmlElement> elements = fieldelement.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], CurrentHouseData.HouseType.ToiletCount.ToString());
                    }
                    else if (text.Contains("面积"))
                    {
                        List<HtmlElement> elements = fieldelement.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], CurrentHouseData.BuildArea.ToString());
                    }
                    else if (text.Contains("楼层"))
                    {
                        List<HtmlElement> elements = fieldelement.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], CurrentHouseData.HouseFloor.ToString());
                    }
                    else if (text.Contains("朝向"))
                    {
                        List<HtmlElement> elements = fieldelement.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], CurrentHouseData.HouseOri);
                    }
                    else if (text.Contains("装修情况"))
                    {
                        List<HtmlElement> elements = fieldelement.GetElementsByTagName("select");
                        // The select option is chosen by its visible text, using the short fitment
                        // name from the listing.
                        curPage.SetSelectByText(elements[0], CurrentHouseData.ShortGanjiFitmentType, 0);
                    }
                    else if (text.Contains("金额"))
                    {
                        List<HtmlElement> elements = fieldelement.GetElementsByTagName("input");
                        // The unit depends on the listing kind; for example, Price 85 on a sale
                        // becomes "85万元", and 1200 on a rental becomes "1200元/月".
                        curPage.SetFieldValue(elements[0], CurrentHouseData.Price.ToString() + (CurrentHouseData.DataType == HouseDataType.HSell ? "万元" : "元/月"));
                    }
                    else if (text.Contains("详情描述"))
                    {
                        List<HtmlElement> elements = fieldelement.GetElementsByTagName("input");
                        // The description is the listing text followed by the img tags from the
                        // uploads that succeeded.
                        curPage.SetFieldValue(elements[0], CurrentHouseData.Content + imageContent.ToString());
                    }
                    else if (text.Contains("联系人"))
                    {
                        List<HtmlElement> elements = fieldelement.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], DisplayName);
                    }
                    else if (text.Contains("联系电话"))
                    {
                        List<HtmlElement> elements = fieldelement.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], MobileNo);
                    }
                    else if (text.Contains("详细地址"))
                    {
                        List<HtmlElement> elements = fieldelement.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], CurrentHouseData.Address);
                    }
                }
                string actionUrl = GetContextUrl(CurUrl, curPage.Form.GetAttributeString("action", string.Empty));
                // The filled form is posted to its action resolved against CurUrl, again with
                // CurUrl as referrer.
                PostHelper.PostForm(actionUrl, CurUrl, curPage, null, out body);
                if (body.Contains("信息成功"))
                {                                                                                 
                    //页面加载成功  
                    string itemUrl = string.Empty;
                    string itemId = string.Empty;
                    // The submit response carries no address, so the member's listing page is
                    // fetched. The first link ending in .html there is taken as the new listing.
                    // If no link matches, success is still reported with an empty url and id.
                    body = PostHelper.DownloadString("http://www.0834life.com/e/DoInfo/ListInfo.php?mid=21", CurUrl);
                    HtmlDocument doc = HtmlDocument.Create(body);
                    foreach (HtmlElement element in doc.GetElementsByTagName("a"))
                    {
                        string href = element.GetAttributeString("href", string.Empty);
                        if (href.EndsWith(".html"))
                        {
                            itemUrl = GetContextUrl(CurUrl, href);
                            // The id is cut from the absolute link by HouseIdHelper.Substring,
                            // using '/' and '.' as delimiters.
                            itemId = HouseIdHelper.Substring(itemUrl, '/', '.');
                            break;
                        }
                    }
                    base.ItemPostStop(HousePostStatus.Create(true,itemUrl,itemId));
                }
                else
                {
                    // A rejected submit and an add form that failed to load both end in PostNext
                    // with the extracted message. Only the tag written to the log differs.
                    string msg = GetErrorMsg(body, "PostHouseData 1:");
                    PostNext(msg);
                }
            }
            else
            {
                string msg = GetErrorMsg(body, "PostHouseData:");
                PostNext(msg);
            }
        }
    }
}
