/*
 * Posts a listing as a forum thread on a gb2312 site. LoginProc fills the portal's login form,
 * sending the password through md5. Once the response looks logged in, it submits the daily
 * sign-in form and reports success. PostHouseData waits, loads the new-thread page of one fixed
 * board and fills its third form. The thread type and subject are set and all listing details are
 * written as labelled text lines. The result page decides between a published thread, a thread
 * held for review, or an error from GetErrorMsg.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using Openlab.Utils;
using Openlab.Utils.Html;

namespace HouseClient
{
    public class SuiningwangPost : HousePostBase
    {
        #region 常量

        private string loginUrl = "http://www.suiningwang.com/portal.php";
        private string Tag = "SuiningwangPost.";
        private const string baseUrl = "http://www.suiningwang.com/portal.php";
        #endregion

        public SuiningwangPost() : base(Encoding.GetEncoding("gb2312")) { }

        HousePostWebPage curPage = null;
        protected override void LoginProc()
        {
            CurUrl = loginUrl;
            string body = PostHelper.DownloadString(CurUrl,baseUrl);
            if (!string.IsNullOrEmpty(body))
            {
                curPage = HousePostWebPage.Create(body);
                curPage.SetValue("username", CurrentSiteUser.UserName);
                // The password is passed through md5 before it is set, so the form never carries
                // the plain value.
                curPage.SetValue("password", md5(CurrentSiteUser.Password));
                string actionUrl = GetContextUrl(CurUrl, curPage.Form.GetAttributeString("action", string.Empty));
                PostHelper.PostForm(actionUrl, curPage, out body);
                if (!string.IsNullOrEmpty(body))
                {
                    // Login counts as successful when the page shows either the logout text or the
                    // welcome-back text.
                    if (body.Contains("退出") || body.Contains("欢迎您回来"))
                    {
                        //签到
                        string url = "http://www.suiningwang.com/plugin.php?id=dsu_paulsign:sign";
                        // The sign-in result is never checked: whatever the sign-in post returns,
                        // LoginCallback(true) follows. The form is posted to the plugin's ajax
                        // operation URL with fixed mood, mode and message values.
                        body = PostHelper.DownloadString(url,CurUrl);
                        curPage = HousePostWebPage.Create(body);
                        curPage.SetValue("fastreply", "0");
                        curPage.SetValue("qdmode", "3");
                        curPage.SetValue("qdxq", "kx");
                        curPage.SetValue("todaysay", "我来了");
                        url = GetContextUrl(CurUrl, "/plugin.php?id=dsu_paulsign:sign&operation=qiandao&infloat=1&inajax=1");
                        PostHelper.PostForm(url, CurUrl, curPage, null, out body);
                        LoginCallback(true, string.Empty);
                    }
                    else
                    {
                        string msg = GetErrorMsg(body, "LoginProc:");
                        LoginCallback(false, msg);
                    }
                }
                else
                {
                    // An empty response at either step is reported as a connection or service
                    // problem instead of being parsed.
                    LoginCallback(false, "请确认网络连接是否正确，并且检查服务是否打开");
                }
            }
            else
            {
                LoginCallback(false, "请确认网络连接是否正确，并且检查服务是否打开");
            }
        }

        /// <summary>
        /// Returns the text of the first div whose class contains alert_error, ignoring case. Only
        /// when none is found is the whole body logged and FormError returned.
        /// </summary>
        private string GetErrorMsg(string body, string tag)
        {
            HtmlDocument doc = HtmlDocument.Create(body);
            string errorMsg = null;
            foreach (HtmlElement div in doc.GetElementsByTagName("div"))
            {
                if (!string.IsNullOrEmpty(div.CssClass) && div.CssClass.IndexOf("alert_error", StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    errorMsg = div.Text.Trim();
                    break;
                }
            }
            if (string.IsNullOrEmpty(errorMsg))
            {
                LogManager.Error(Tag + tag + body);
                errorMsg = StringResource.FormError;
            }
            return errorMsg;
        }

        protected override void PostHouseData()
        {
            // Each post waits 60 seconds here and 5 more before submitting, so every listing takes
            // at least 65 seconds.
            Thread.Sleep(60 * 1000);
            CurUrl = "http://www.suiningwang.com/forum.php?mod=post&action=newthread&fid=138&referer=http://www.suiningwang.com/forum-138-1.html";
            string body = PostHelper.DownloadString(CurUrl, CurUrl);
            // The new-thread page holds several forms, and the one at index 2 is the one filled
            // and posted.
            string formText = HousePostWebPage.GetFormHtmlByIndex(body, 2);
            curPage = HousePostWebPage.Create(formText);
            // The thread type is "39" for a sale, "38" for a whole-unit rental and "581" for any
            // other rental. A non-sale listing reads RentData, so RentData must be set there.
            curPage.SetValue("typeid", CurrentHouseData.DataType == HouseDataType.HSell ? "39" : (CurrentHouseData.RentData.RentType == RentType.WholeRent ? "38" : "581"));
            curPage.SetValue("subject", CurrentHouseData.Title);

            // The message is a fixed set of labelled lines: price with its unit (rentals add the
            // payment terms), layout and area, condition, and the floor as "第N层/总M层". Then come
            // the community, region, address, contact and the plain-text description.
            StringBuilder postContent = new StringBuilder();
            if (CurrentHouseData.DataType == HouseDataType.HSell)
            {
                postContent.AppendLine("出售价格：" + CurrentHouseData.Price.ToString() + "万元");
            }
            else
            {
                postContent.AppendLine("租金价格：" + CurrentHouseData.Price.ToString() + "元/月(" + CurrentHouseData.RentData.Payment + ")");
            }
            postContent.AppendLine("户型面积：" + CurrentHouseData.HouseType.ToString() + " - " + CurrentHouseData.BuildArea.ToString() + "㎡");
            postContent.AppendLine("房屋概况：" + CurrentHouseData.FitmentType + " - " + CurrentHouseData.HouseOri + "朝向 - " + CurrentHouseData.SubTypeName);
            postContent.AppendLine("所在楼层：第" + CurrentHouseData.HouseFloor.ProFloor.ToString() + "层/总" + CurrentHouseData.HouseFloor.FloorNum.ToString() + "层 ");
            postContent.AppendLine("小区名称：" + CurrentHouseData.AreaName);
            postContent.AppendLine("所在区域：" + CurrentHouseData.Wymc + " - " + CurrentHouseData.CommName);
            postContent.AppendLine("小区地址：" + CurrentHouseData.Address);
            postContent.AppendLine("联 系 人：" + DisplayName);
            postContent.AppendLine("手 机 号：" + MobileNo);
            postContent.AppendLine("房源描述：");
            postContent.AppendLine(CurrentHouseData.ContentText);

            curPage.SetValue("message", postContent.ToString());
            string actionUrl = GetContextUrl(CurUrl, curPage.Form.GetAttributeString("action", string.Empty));
            Thread.Sleep(5000);
            PostHelper.PostForm(actionUrl, CurUrl, curPage, null, out body);
            string itemUrl = null;
            if (!string.IsNullOrEmpty(body))
            {
                // For a published thread, the final URL of the post response is the thread
                // address. The id is everything after its last '/'; for example, ".../abc.html"
                // gives "abc.html".
                if (body.Contains("彻底删除") || body.Contains("成功"))
                {
                    //页面加载成功  
                    itemUrl = PostHelper.Url;
                    string itemId = itemUrl.Substring(itemUrl.LastIndexOf('/') + 1);
                    base.ItemPostStop(HousePostStatus.Create(true, itemUrl, itemId));
                }
                else if (body.Contains("需要审核"))
                {
                    //需要审核
                    HtmlDocument doc = HtmlDocument.Create(body);
                    string itemId = null;
                    foreach (HtmlElement element in doc.GetElementsByTagName("a"))
                    {
                        // The link whose text holds the click prompt gives the address, and its id
                        // is cut between '-' delimiters. The loop has no break, so the last
                        // matching link wins. If none matches, success is reported with a null url
                        // and id.
                        if (element.Text.Contains("击此链接"))
                        {
                            itemUrl = GetContextUrl(CurUrl, element.GetAttributeString("href", string.Empty));
                            CrawlHelper.TrySubString(itemUrl, "-", "-", ref itemId);
                        }
                    }
                    base.ItemPostStop(HousePostStatus.Create(true, itemUrl, itemId));
                }
                else
                {
                    string msg = GetErrorMsg(body, "submit:");
                    PostNext(msg);
                }
            }
            else
            {
                PostNext("请确认网络连接是否正确，并且检查服务是否打开");
            }
        }
    }
}
