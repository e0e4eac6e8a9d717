/*
 * Automates logging a user into the qq.com second-hand housing site and posting one sale or rent
 * listing. LoginProc picks the city's URLs and calls UserLogin, which walks the login pages in a
 * fixed order. After each relevant response, GetLoginCookie copies the Set-Cookie header into the
 * .qq.com cookie set, and UserLogin scrapes the version, language, style and signature values that
 * the later check and login requests reuse. SubmitLogin hashes the password with a salt taken from
 * the check reply, then reports through LoginCallback or the pending image-code handler.
 * PostHouseData loads a listing form; WriteForm fills it row by row, resolves a community through
 * GetAreaInfo, uploads images and submits. It ends the item through ItemPostStop or PostNext, and
 * all steps share the scraped fields and curPage.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Openlab.Common.Web;
using System.IO;
using System.Collections;
using System.Threading;
using Openlab.Common;
using System.Drawing;
using System.Web;
using Openlab.Utils.Html;
using HouseSpider.HousePost;
using HouseSpider.HouseBLL;
using HouseSpider.FangCommon;
using System.Net;

namespace HouseClient
{
    /// <summary>
    /// Overrides the HousePostBase hooks for login, captcha and posting, and hands UTF-8 to the
    /// base through its constructor.
    /// </summary>
    public class CqQQPost : HousePostBase
    {
        #region GetLoginCookie
        protected void GetLoginCookie()
        {
            var cookies = this.PostHelper.GetCookiesFromReponseHead(PostHelper.BrowseModel.Response.Headers["Set-Cookie"], PostHelper.BrowseModel.Response.ResponseUri.Host);
            foreach (Cookie item in cookies)
            {
                Cookie cook = PostHelper.FindCookie("http://www.qq.com/", item.Name);
                if (item.Name == "login_param" || item.Name == "pt_user_id" || item.Name == "ptui_identifier")
                {
                    continue;
                }
                if (cook == null)
                {
                    PostHelper.SetCookie(new Cookie(item.Name, item.Value, "/", ".qq.com"));
                }
                else
                {
                    cook.Value = item.Value;
                }
            }
        }
        #endregion

        protected override void LoginProc()
        {

            if (this.CityId != "cq")
            {
                loginUrl = "http://esf." + this.CityId + ".qq.com/c=login&s=1";
                loginZongJieUrl = "http://esf." + this.CityId + ".qq.com/c=login&m=zhongjie&s=1";
                loginUrl2 = null;


                sellUrl = "http://esf." + this.CityId + ".qq.com/my/c=house&m=sale_more";
                rentUrl = "http://esf." + this.CityId + ".qq.com/my/c=house&m=rent_more";
                sellStoreUrl = "http://esf." + this.CityId + ".qq.com/store/c=house&m=sale_more";
                rentStoreUrl = "http://esf." + this.CityId + ".qq.com/store/c=house&m=rent_more";
            }


            isStore = false;
            this.UserLogin("my");


        }

        /// <summary>
        /// Runs the login chain in order: entry page, login iframe, pt4_auth, iframe again for
        /// scraped parameters, then check, qlogin, face and QR requests, and finally submission.
        /// Each step reads cookies or values set by an earlier one, so the order cannot be
        /// shuffled. type becomes userType, the path segment in every return URL such as /my/.
        /// </summary>
        private void UserLogin(string type)
        {
            this.PostHelper.BrowseModel.KeepAlive = true;
            // A fresh CookieContainer drops any session from an earlier login before the seed
            // cookies below are set.
            this.PostHelper.BrowseModel.Cookies = new CookieContainer();

            this.PostHelper.SetCookie(new Cookie("ptui_loginuin", this.CurrentSiteUser.UserName, "/", ".qq.com"));
            this.PostHelper.SetCookie(new Cookie("ptui_qstatus", "2", "/", ".qq.com"));

            // UploadImages later reads pgv_pvid and pgv_info back from the container and sends
            // them as form fields.
            this.PostHelper.SetCookie(new Cookie("pgv_pvid", "5883383140", "/", ".qq.com"));
            this.PostHelper.SetCookie(new Cookie("pgv_info", "ssid=s4465205780", "/", ".qq.com"));

            userType = type;
            // CurUrl set here is also the base URL and second argument for the captcha image
            // request in ReGetImageCode.
            if (isStore)
            {
                CurUrl = loginZongJieUrl;
            }
            else
            {
                CurUrl = loginUrl;
            }

            string body = this.PostHelper.DownloadString(CurUrl, loginUrl);


            string iframeUrl = null;
            HtmlDocument doc = HtmlDocument.Create(body);
            // Only the first iframe is used; its src is resolved against loginUrl, so a relative
            // src becomes absolute.
            foreach (HtmlElement ele in doc.GetElementsByTagName("iframe"))
            {
                iframeUrl = GetContextUrl(loginUrl, ele.GetAttributeString("src", string.Empty));
                break;
            }

            // When the iframe src resolves back to the entry page, the login URL is built by hand
            // instead. daid is 108 for cq and 109 for other cities, and s_url points at the city's
            // /my/ page.
            if (iframeUrl == loginUrl)
            {
                this.PostHelper.DownloadString("http://cq.qq.com/js/common/daid.js");
                string cityDaid = this.CityId == "cq" ? "108" : "109";
                iframeUrl = "http://ui.ptlogin2.qq.com/cgi-bin/login?hide_title_bar=0&low_login=0&qlogin_auto_login=0&no_verifyimg=1&link_target=blank&appid=5000701&daid=" + cityDaid + "&style=12&target=top&s_url=http://esf." + this.CityId + ".qq.com/my/&pt_no_auth=1&style=11&hide_close_icon=1&hide_title_bar=1";
            }

            body = this.PostHelper.DownloadString(iframeUrl, loginUrl);
            // appid and daid come from whichever iframe URL was chosen and are reused by every
            // later auth, check, face, QR, captcha and login request.
            appId = HouseHelper.Instance.GetUrlParamByName(iframeUrl, "appid");
            daid = HouseHelper.Instance.GetUrlParamByName(iframeUrl, "daid");

            GetLoginCookie();


            // pt4_auth is requested with an empty token; the GetLoginCookie call right after keeps
            // whatever cookies it sets.
            cgibinUrl = "http://ptlogin2.qq.com/pt4_auth?daid="+daid+"&pt4_token=&appid="+appId;
            this.PostHelper.DownloadString(cgibinUrl, loginUrl);
            GetLoginCookie();


            loginUrl2 = iframeUrl;

            body = this.PostHelper.DownloadString(loginUrl2, loginUrl);
            // Each setting is looked for first as a plain script literal (ptui_version:"...") and
            // then in encodeURIComponent("...") form; if neither matches, the field keeps whatever
            // TrySubString leaves in it.
            if (!CrawlHelper.TrySubString(body, "ptui_version:\"", "\"", ref ptui_version))
            {
                CrawlHelper.TrySubString(body, "ptui_version:encodeURIComponent(\"", "\"", ref ptui_version);
            }

            if (!CrawlHelper.TrySubString(body, "lang:\"", "\"", ref lang))
            {
                CrawlHelper.TrySubString(body, "lang:encodeURIComponent(\"", "\"", ref lang);
            }

            if (!CrawlHelper.TrySubString(body, "style:\"", "\"", ref ptui_style))
            {
                CrawlHelper.TrySubString(body, "style:encodeURIComponent(\"", "\"", ref ptui_style);
            }
            // login_sig is sent later with both the check request and the login request.
            CrawlHelper.TrySubString(body, "login_sig:\"", "\"", ref login_sig);
            CrawlHelper.TrySubString(body, "clientip:\"", "\"", ref clientip);
            CrawlHelper.TrySubString(body, "serverip:\"", "\"", ref serverip);

            if (!string.IsNullOrEmpty(body))
            {

                // At this point curPage only holds the login page; WriteForm replaces it with the
                // listing form.
                curPage = HousePostWebPage.Create(body);

                // Must run before submission so that autoImageCode, uin and pt_verifysession are
                // filled for SubmitLogin.
                GetAutoImageCode();
                // Inside param, the u1 return URL is encoded one level deeper (%25253A for ':')
                // than s_url (%253A) because it sits inside param's own encoded value.
                string qloginUrl = "http://xui.ptlogin2.qq.com/cgi-bin/qlogin?domain=qq.com&lang=" + lang + "&qtarget=1&jumpname=&appid=" + appId + "&param=u1%253Dhttp%25253A%25252F%25252Fesf." + this.CityId + ".qq.com%25252F" + this.userType + "%25252F&s_url=http%253A%252F%252Fesf." + this.CityId + ".qq.com%252F" + this.userType + "%252F&mibao_css=&low_login=0&daid=" + daid + "&style=" + ptui_style + "&authParamUrl=&needVip=1&ptui_version=" + ptui_version;
                this.PostHelper.DownloadString(qloginUrl, iframeUrl);
                // Only the QR response's Set-Cookie header is copied by the GetLoginCookie call
                // below, since that helper reads just the last response; the bodies of these three
                // requests are discarded.
                string faceUrl = "http://ptlogin2.qq.com/getface?appid="+appId+"&imgtype=3&encrytype=0&devtype=0&keytpye=0&uin="+CurrentSiteUser.UserName+"&r=0.48362260847352445";
                this.PostHelper.DownloadString(faceUrl, qloginUrl);

                string qrCodeUrl = "http://ptlogin2.qq.com/ptqrshow?appid="+appId+"&e=2&l=M&s=3&d=72&v=4&t=0.5836108501534909&daid="+daid;
                this.PostHelper.DownloadString(qrCodeUrl, iframeUrl);

                GetLoginCookie();


                // A non-empty code from the check step is submitted at once. Otherwise the user is
                // shown a fresh captcha from ReGetImageCode with a prompt to enter the login code,
                // and InputImageCodeCallback submits whatever code is supplied.
                if (!string.IsNullOrEmpty(autoImageCode))
                {
                    SubmitLogin(autoImageCode);
                }
                else
                {
                    UserInputImageCode(new InputImageCodeArgs(this, ReGetImageCode(), "请输入登录验证码"));
                }
            }
            else
            {
                // An empty iframe body is treated as a network or service failure.
                LoginCallback(false, "请确认网络连接是否正确，并且检查服务是否打开");
            }

        }

        private object loginObject = new object();



        /// <summary>
        /// Calls the check endpoint for the account and parses the single-quoted JavaScript
        /// arguments in the reply. With at least three values, values[1] becomes autoImageCode,
        /// values[2] the uin salt and values[3], if present, the verify session. Fewer values or an
        /// empty body leave autoImageCode null and uin unchanged, which sends UserLogin down the
        /// manual captcha path.
        /// </summary>
        private void GetAutoImageCode()
        {
            // Cleared first so a code from an earlier login is never reused.
            autoImageCode = null;
            string body = PostHelper.DownloadString("http://check.ptlogin2.qq.com/check?regmaster=&uin=" + this.CurrentSiteUser.UserName + "&appid=" + appId + "&js_ver=" + ptui_version + "&js_type=1&login_sig=" + login_sig + "&u1=http%3A%2F%2Fesf." + this.CityId + ".qq.com%2F" + userType + "%2F&r=" + _ran.Next().ToString());
            GetLoginCookie();
            if (!string.IsNullOrEmpty(body))
            {
                string[] values = HouseHelper.Instance.ParseJsParam(body, '\'');
                if (values.Length > 2)
                {
                    autoImageCode = values[1];
                    uin = values[2];
                    pt_verifysession = values.Length > 3 ? values[3] : string.Empty;
                }
            }
        }

        /// <summary>
        /// Sent as pt_verifysession_v1; empty when the check reply carried only three values.
        /// </summary>
        string pt_verifysession=string.Empty;
        /// <summary>
        /// Hashes the password, sends the login request and routes the result. A reply mentioning
        /// the verification code goes to the pending image-code handler, or to LoginCallback if
        /// none is pending. Any other reply first releases the handler with success, then
        /// LoginCallback reports success only when the body contains 登录成功. The handler is cleared
        /// after each call, so one InputImageCodeCallback receives at most one answer.
        /// </summary>
        private void SubmitLogin(string imgCode)
        {
            Thread.Sleep(2000);
            // uin only comes from the check reply; without it no hash can be built, so the attempt
            // fails with the generic form error.
            if (uin == null)
            {
                LoginCallback(false, StringResource.FormError);
                return;
            }
            string passWord = GetPassword(uin, CurrentSiteUser.Password, imgCode);
            // Milliseconds since 1970-01-01, sent as the last part of action=7-32-<ms>.
            long millStartTime = (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalMilliseconds;
            string body = PostHelper.DownloadString("http://ptlogin2.qq.com/login?u=" + CurrentSiteUser.UserName + "&p=" + passWord + "&verifycode=" + imgCode + "&aid=" + appId + "&u1=http%3A%2F%2Fesf." + this.CityId + ".qq.com%2F" + userType + "%2F&h=1&ptredirect=1&ptlang=" + lang + "&daid=" + daid + "&from_ui=1&dumy=&low_login_enable=0&regmaster=&fp=loginerroralert&action=7-32-" + millStartTime + "&mibao_css=&t=1&g=1&js_ver=" + ptui_version + "&js_type=1&login_sig=" + login_sig + "&pt_vcode_v1=0&pt_verifysession_v1=" + pt_verifysession + "&pt_rsa=0&pt_uistyle=17", "//ui.ptlogin2.qq.com/cgi-bin/login?hide_title_bar=0&low_login=0&qlogin_auto_login=0&no_verifyimg=1&link_target=blank&appid=5000701&daid=108&style=12&target=top&s_url=http://esf." + this.CityId + ".qq.com/my/&pt_no_auth=1&style=11&hide_close_icon=1&hide_title_bar=1");

            if (!string.IsNullOrEmpty(body))
            {
                // The reply is a JavaScript call. Index 2 is used as the redirect URL and index 4
                // as the message; the whole body serves as the message when there are fewer than
                // five values.
                string[] values = HouseHelper.Instance.ParseJsParam(body, '\'');
                string msgStr = values.Length > 4 ? values[4] : body;
                // 验证码 (verification code) in the reply means the code was not accepted. The
                // message goes to the captcha handler so the user can retry.
                if (body.Contains("验证码"))
                {
                    if (InputImageCodeCallbackHandler != null)
                    {
                        InputImageCodeCallbackHandler(false, msgStr);
                        InputImageCodeCallbackHandler = null;
                    }
                    else
                    {
                        LoginCallback(false, msgStr);
                    }
                }
                else
                {
                    // Any other reply marks the captcha step accepted before success is known; the
                    // login outcome is reported separately below.
                    if (InputImageCodeCallbackHandler != null)
                    {
                        InputImageCodeCallbackHandler(true, string.Empty);
                        InputImageCodeCallbackHandler = null;
                    }
                    if (body.Contains("登录成功"))
                    {
                        // Following values[2] completes the redirect into the site; a success
                        // reply must therefore carry at least three values.
                        body = PostHelper.DownloadString(values[2], loginUrl);
                        // For an agent login, the agent sale page has to show the title label 标题.
                        // Otherwise the account is downgraded to personal (userType "my") but
                        // still reported as logged in.
                        if (isStore)
                        {
                            body = PostHelper.DownloadString(sellStoreUrl, sellStoreUrl);
                            if (!string.IsNullOrEmpty(body) && body.Contains("标题"))
                            {
                                LoginCallback(true, string.Empty);
                            }
                            else
                            {
                                isStore = false;
                                userType = "my";
                                LoginCallback(true, string.Empty);
                            }
                        }
                        else
                        {
                            LoginCallback(true, string.Empty);
                        }
                    }
                    else
                    {
                        LoginCallback(false, msgStr);
                    }
                }
            }
            else
            {
                // An empty reply is not reported as a failure; DoNext is called instead.
                DoNext();
            }
        }

        #region hexchar2bin
        public string hexchar2bin(string passWord)
        {
            StringBuilder buf = new StringBuilder();
            for (int i = 0; i < passWord.Length; i += 2)
            {
                try
                {
                    buf.Append(Convert.ToChar(Convert.ToInt32(passWord.Substring(i, 2), 16)));
                }
                catch (Exception exp)
                {
                    LogManager.Error(Tag + "hexchar2bin", exp);
                }
            }
            return buf.ToString();

        }


        #endregion

        #region GetPassword

        /// <summary>
        /// Values scraped during login and reused by later requests; only autoImageCode is reset
        /// between logins.
        /// </summary>
        private string uin = null;
        private string cgibinUrl = null;
        private string daid = null;
        private string appId = null;
        private string ptui_version = null;
        private string ptui_style = null;
        private string lang = null;
        private string login_sig = null;
        private string clientip = null;
        private string serverip = null;

        /// <summary>
        /// Path segment ("my" or the type passed to UserLogin) inserted into return URLs and the
        /// listing check URL.
        /// </summary>
        private string userType = null;

        private string autoImageCode = null;

        /// <summary>
        /// Holds the login page after UserLogin and the listing form after WriteForm; UploadImages
        /// writes the avatar id into it.
        /// </summary>
        private HousePostWebPage curPage = null;

        /// <summary>
        /// Builds the value sent as p. The uppercased md5 hex of the password is turned into raw
        /// chars, joined with the uin chars and hashed. That uppercased hex is joined with the
        /// uppercased verify code and hashed a third time. A uin like \x00\x00\x30\x39 loses its \x
        /// markers to become 00003039, which hexchar2bin turns into four chars.
        /// </summary>
        public string GetPassword(string qq, string password, string verifycode)
        {
            uin = uin.Replace("\\x", "");
            string passwordHash = hexchar2bin(md5(password).ToUpper());
            string saltedHash = md5(passwordHash + hexchar2bin(uin)).ToUpper();
            return md5(saltedHash + verifycode.ToUpper()).ToUpper();
        }

        #endregion
        public CqQQPost()
            : base(Encoding.UTF8)
        {

        }

        /// <summary>
        /// Prefix for every log entry written by this class.
        /// </summary>
        private string Tag = "CqQQPost.";

        /// <summary>
        /// Defaults for the cq city; LoginProc overwrites them for any other city.
        /// </summary>
        string loginUrl = "http://esf.cq.qq.com/c=login&s=1";
        string loginZongJieUrl = "http://esf.cq.qq.com/c=login&m=zhongjie&s=1";
        string loginUrl2 = null;

        string sellUrl = "http://esf.cq.qq.com/my/c=house&m=sale_more";
        string rentUrl = "http://esf.cq.qq.com/my/c=house&m=rent_more";
        string sellStoreUrl = "http://esf.cq.qq.com/store/c=house&m=sale_more";
        string rentStoreUrl = "http://esf.cq.qq.com/store/c=house&m=rent_more";
        /// <summary>
        /// True selects the agent (store) login. LoginProc always sets it false, and SubmitLogin
        /// resets it when the agent page lacks the title label.
        /// </summary>
        bool isStore = false;





        /// <summary>
        /// Stores the callback for SubmitLogin to answer. When already logged in, nothing is
        /// submitted and the callback stays stored for a later SubmitLogin.
        /// </summary>
        public override void InputImageCodeCallback(string imageCode, Action<bool, string> callback)
        {
            this.InputImageCodeCallbackHandler = callback;
            if (_isLogin)
            {
                return;
            }
            SubmitLogin(imageCode);
        }

        public override Image ReGetImageCode()
        {
            // The random number appended as a bare query item makes each captcha URL different.
            string url = "http://captcha.qq.com/getimage?uin="+this.CurrentSiteUser.UserName+"&aid="+appId+"&" + _ran.Next().ToString();
            return PostHelper.GetImage(url, CurUrl, null);
        }

        /// <summary>
        /// Synchronous: the callback runs on the calling thread before this method returns.
        /// </summary>
        public override void ReGetImageCode(System.Action<System.Drawing.Image> callback)
        {
            callback(ReGetImageCode());
        }

        /// <summary>
        /// Delegates to the base check with the personal sale page and the title label 标题.
        /// </summary>
        public override bool CheckLogin()
        {
            return CheckLogin(sellUrl, "标题");
        }

        /// <summary>
        /// Pulls a readable error out of a failed page. It tries, in order, the text of the first
        /// div whose class contains container with 提示 removed, the first alert('...') text, then
        /// alert("...") text, and finally the generic form error. The whole body is logged under
        /// Tag plus tag whichever source wins.
        /// </summary>
        private string GetErrorMsg(string body, string tag)
        {
            string msg = null;

            HtmlDocument doc = HtmlDocument.Create(body);
            foreach (HtmlElement ele in doc.GetElementsByTagName("div"))
            {
                if (CrawlHelper.ContainsString(ele.CssClass, "container"))
                {
                    msg = ele.Text.Replace("提示", "").Trim();
                    break;
                }
            }

            if (string.IsNullOrEmpty(msg))
            {
                CrawlHelper.TrySubString(body, "alert('", "'", ref msg);
            }
            if (string.IsNullOrEmpty(msg))
            {
                CrawlHelper.TrySubString(body, "alert(\"", "\"", ref msg);
            }
            LogManager.Error(Tag + tag + body);

            if (string.IsNullOrEmpty(msg))
            {
                msg = StringResource.FormError;
            }
            return msg;
        }

        /// <summary>
        /// Uploads at most the first six images to /my/index.php, resolved against CurUrl. Each
        /// upload is a multipart form with the file as Filedata, plus session cookies copied into
        /// form fields; the cookies are read once before the loop.
        /// </summary>
        private void UploadImages()
        {
            List<HouseImage> list = CurrentHouseData.AllImages;

            // GetRange returns a new list, so CurrentHouseData.AllImages itself is left untouched.
            if (list.Count > 6)
            {
                list = list.GetRange(0, 6);
            }

            string _uploadCate = null;
            // ptisp and RK fall back to fixed values when absent. PHPSESSID, pt2gguin, p_skey,
            // p_uin and skey have no fallback, so they must exist after login.
            Cookie cook = PostHelper.FindCookie(CurUrl, "ptisp");
            string cookie_ptisp = cook != null ? cook.Value : "ctc";
            cook = PostHelper.FindCookie(CurUrl, "RK");
            string cookie_RK = cook != null ? cook.Value : "plCDp9NeGt";

            cook = PostHelper.FindCookie(CurUrl, "PHPSESSID");
            string cookie_PHPSESSID = cook.Value;


            cook = PostHelper.FindCookie(CurUrl, "pt2gguin");
            string cookie_pt2gguin = cook.Value;

            cook = PostHelper.FindCookie(CurUrl, "p_skey");
            string cookie_p_skey = cook.Value;

            cook = PostHelper.FindCookie(CurUrl, "p_uin");
            string cookie_p_uin = cook.Value;

            cook = PostHelper.FindCookie(CurUrl, "ts_last");
            string cookie_ts_last = cook != null ? cook.Value : string.Empty;

            cook = PostHelper.FindCookie(CurUrl, "skey");
            string cookie_skey = cook.Value;

            cook = PostHelper.FindCookie(CurUrl, "ts_uid");
            string cookie_ts_uid = cook != null ? cook.Value : string.Empty;

            cook = PostHelper.FindCookie(CurUrl, "o_cookie");
            string cookie_o_cookie = cook != null ? cook.Value : string.Empty;
            cook = PostHelper.FindCookie(CurUrl, "pgv_pvid");
            string cookie_pgv_pvid = cook != null ? cook.Value : string.Empty;
            cook = PostHelper.FindCookie(CurUrl, "pt4_token");
            string cookie_pt4_token = cook != null ? cook.Value : string.Empty;

            cook = PostHelper.FindCookie(CurUrl, "pgv_info");
            string cookie_pgv_info = cook != null ? cook.Value : string.Empty;


            string uploadUrl = GetContextUrl(CurUrl, "/my/index.php");

            foreach (HouseImage img in list)
            {
                // Any image type other than these three reuses the previous image's category, or
                // null for the first image.
                switch (img.ImageType)
                {
                    case HouseImageEnum.户型图:
                        _uploadCate = "layout";
                        break;
                    case HouseImageEnum.效果图:
                        _uploadCate = "house";
                        break;
                    case HouseImageEnum.小区图:
                        _uploadCate = "community";
                        break;
                }


                Dictionary<string, string> dicFormData = new Dictionary<string, string>();
                dicFormData["Filename"] = Path.GetFileName(img.LocalImage);
                dicFormData["category"] = _uploadCate;
                dicFormData["cookie_ptisp"] = cookie_ptisp;
                dicFormData["cookie_RK"] = cookie_RK;
                dicFormData["PHPSESSID"] = cookie_PHPSESSID;


                dicFormData["cookie_pt2gguin"] = cookie_pt2gguin;
                dicFormData["cookie_p_skey"] = cookie_p_skey;
                dicFormData["cookie_p_uin"] = cookie_p_uin;

                dicFormData["cookie_ts_last"] = cookie_ts_last;
                dicFormData["cookie_skey"] = cookie_skey;

                dicFormData["cookie_ts_uid"] = cookie_ts_uid;

                dicFormData["SWFUpload"] = "album";
                dicFormData["cookie_PHPSESSID"] = cookie_PHPSESSID;
                dicFormData["cookie_o_cookie"] = cookie_o_cookie;
                dicFormData["cookie_pgv_pvid"] = cookie_pgv_pvid;
                dicFormData["cookie_pt4_token"] = cookie_pt4_token;
                dicFormData["cookie_pgv_info"] = cookie_pgv_info;
                dicFormData["Upload"] = "Submit Query";
                dicFormData["act"] = "add";


                string body = UploadImage(img, dicFormData, null, uploadUrl, CurUrl, "Filedata", "application/octet-stream");

                // The first upload that returns an avatar id fills the avatar field unless the
                // form already holds a nonzero value. For example, a reply containing
                // "avatar":123, stores 123, and later uploads leave it alone.
                if (body.Contains("avatar\":"))
                {
                    TextField field = curPage.GetFieldByName("avatar");
                    if (field != null && !string.IsNullOrEmpty(field.FieldValue) && field.FieldValue!="0")
                    {

                    }
                    else
                    {
                        string avatarId = null;
                        CrawlHelper.TrySubString(body, "avatar\":", ",", ref avatarId);
                        curPage.SetValue("avatar", avatarId);
                    }
                }
            }
        }

        /// <summary>
        /// Fills the listing form from CurrentHouseData and submits it. The community is resolved
        /// first, and a missing id ends the item through PostNext with GetAreaInfo's message. Each
        /// row is matched on its label, and the first matching branch fills that row's inputs by
        /// position. Images go up after the fields are set and before the post, so an avatar id can
        /// still be added.
        /// </summary>
        private void WriteForm(string body)
        {
            curPage = HousePostWebPage.Create(body);

            GetAreaInfo();
            if (string.IsNullOrEmpty(areaId))
            {
                PostNext(_errorMsg);
                return;
            }
            curPage.SetValue("community_name", areaName);
            curPage.SetValue("community_id", areaId);


            foreach (HtmlElement ele in curPage.Form.GetElementsByTagName("tr"))
            {
                string title = null;

                List<HtmlElement> eleChilds = ele.GetElementsByTagName("td");
                if (eleChilds.Count > 0)
                {
                    title = eleChilds[0].Text;
                }
                else
                {
                    title = ele.Text;
                }
                // Removing ordinary, non-breaking and ideographic spaces lets a label such as 建筑
                // 面积 match 建筑面积.
                title = title.Replace(" ", "").Replace("\u00A0", "").Replace("\u3000", "");

                // 标题图 (title image) is excluded so its row is not filled as the title; branches
                // are tested in order, so a label holding an earlier keyword never reaches a later
                // branch.
                if (title.Contains("标题") && !title.Contains("标题图"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("input");

                    curPage.SetFieldValue(eles[0], CurrentHouseData.Title);
                }
                else if (title.Contains("售价") || title.Contains("租金"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("input");
                    curPage.SetFieldValue(eles[0], CurrentHouseData.Price.ToString());
                }
                else if (title.Contains("户型"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("select");
                    // The count check only guards eles[0]; a matching row needs four selects, in
                    // the order rooms, halls, kitchens, toilets.
                    if (eles.Count > 0)
                    {
                        HouseType type = CurrentHouseData.HouseType;

                        curPage.SetSelectByText(eles[0], type.RoomCount.ToString(), -1);
                        curPage.SetSelectByText(eles[1], type.OfficeCount.ToString(), -1);
                        curPage.SetSelectByText(eles[2], type.CookroomCount.ToString(), -1);
                        curPage.SetSelectByText(eles[3], type.ToiletCount.ToString(), -1);
                    }
                }
                else if (title.Contains("楼层"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("input");

                    curPage.SetFieldValue(eles[0], CurrentHouseData.HouseFloor.ProFloor.ToString());
                    curPage.SetFieldValue(eles[1], CurrentHouseData.HouseFloor.FloorNum.ToString());
                }
                else if (title.Contains("建筑面积"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("input");
                    curPage.SetFieldValue(eles[0], CurrentHouseData.BuildArea.ToString());
                }
                else if (title.Contains("使用面积"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("input");
                    curPage.SetFieldValue(eles[0], CurrentHouseData.UseArea.ToString());
                }
                else if (title.Contains("朝向"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("input");
                    curPage.SelectRadioByNextText(eles[0], CurrentHouseData.ShortHouseOri, 1);
                }
                else if (title.Contains("产权性质"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("input");
                    // Property type is always 个人商品房; further down, viewing time is always 电话预约 and
                    // validity always 15天.
                    curPage.SelectRadioByNextText(eles[0], "个人商品房", 0);
                }
                else if (title.Contains("建造年代"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("input");
                    curPage.SetFieldValue(eles[0], CurrentHouseData.HouseAge.ToString());
                }
                else if (title.Contains("结构"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("input");
                    curPage.SelectRadioByNextText(eles[0], CurrentHouseData.JZWX.ToString(), 0);
                }
                else if (title.Contains("租赁方式"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("input");
                    curPage.SelectRadioByNextText(eles[0], CurrentHouseData.RentData.RentTypeString, 1);
                }
                else if (title.Contains("装修程度"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("input");
                    curPage.SelectRadioByNextText(eles[0], CurrentHouseData.ShortGanjiFitmentType, 1);
                }
                else if (title.Contains("住宅类别"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("input");
                    curPage.SelectRadioByNextText(eles[0], CurrentHouseData.SubTypeName, 1);
                }
                else if (title.Contains("配套设施"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("input");
                    curPage.SelectedCheckboxByNextText(eles[0], CurrentHouseData.RentData.HouseHave);
                }
                else if (title.Contains("看房时间"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("input");
                    curPage.SelectRadioByNextText(eles[0], "电话预约", -1);
                }
                else if (title.Contains("支付方式"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("select");
                    curPage.SetSelectByText(eles[0], CurrentHouseData.RentData.Payment.To58String(), -1);
                }
                else if (title.Contains("房源有效期"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("select");
                    curPage.SetSelectByText(eles[0], "15天", -1);
                }
                else if (title.Contains("房源描述"))
                {
                    List<HtmlElement> eles = ele.GetElementsByTagName("textarea");
                    curPage.SetFieldValue(eles[0], CurrentHouseData.ContentText);
                }

            }



            UploadImages();

            // The form action is resolved against CurUrl; in the JSON reply, tip.code "0" marks
            // success.
            string submitUrl = curPage.Form.GetAttributeString("action", string.Empty);
            submitUrl = GetContextUrl(CurUrl, submitUrl);
            PostHelper.PostForm(submitUrl, CurUrl, curPage, null, ref body);


            Hashtable container = JSON.JsonDecode(body) as Hashtable;
            Hashtable tip = container != null ? container["tip"] as Hashtable : null;
            if (tip != null && tip["code"].ToString() == "0")
            {
                string refId = null;
                string adUrl = null;
                // On success, the sale or rent list for the current userType is loaded and the
                // first link containing &id= is taken as the new listing. Its absolute URL and id
                // are reported; with no such link both stay null but the item is still reported as
                // posted.
                string checkAdUrl = GetContextUrl(CurUrl, "/" + userType + "/c=house&m=" + (this.CurrentHouseData.DataType == HouseDataType.Sell ? "sale" : "rent"));

                body = PostHelper.DownloadString(checkAdUrl, CurUrl);
                HtmlDocument doc = HtmlDocument.Create(body);
                foreach (HtmlElement ele in doc.GetElementsByTagName("a"))
                {
                    string editUrl = ele.GetAttributeString("href", string.Empty);
                    if (editUrl.Contains("&id="))
                    {
                        editUrl = GetContextUrl(CurUrl, editUrl);
                        adUrl = editUrl;
                        refId = HouseHelper.Instance.GetUrlParamByName(editUrl, "id");
                        break;
                    }
                }

                ItemPostStop(HousePostStatus.Create(true, adUrl, refId));
            }
            else
            {
                // The failure message comes from tip.message when the reply parsed as JSON,
                // otherwise from scraping the page.
                PostNext(tip != null ? tip["message"].ToString() : GetErrorMsg(body, "WriteForm:"));
            }
        }
        string areaId = null;
        string areaName = null;
        private string _errorMsg = null;
        /// <summary>
        /// 取得小区信息
        /// </summary>
        private void GetAreaInfo()
        {
            // Cleared so a failed lookup cannot leave the previous listing's community in place.
            areaId = null;

            // Searches communities by name and takes the first hit's FName and id as they are.
            string searchAreaUrl = "http://esf." + this.CityId + ".qq.com/my/c=service&m=community_search";
            HousePostWebPage searchAreaPage = new HousePostWebPage();
            searchAreaPage.SetValue("limit", "10");
            searchAreaPage.SetValue("q", CurrentHouseData.AreaName);
            searchAreaPage.SetValue("time", "1371366978448");

            string responseStr = null;
            PostHelper.PostForm(searchAreaUrl, CurUrl, searchAreaPage, null, ref responseStr);


            Hashtable container = JSON.JsonDecode(responseStr) as Hashtable;
            if (container != null && container.ContainsKey("data"))
            {
                ArrayList list = container["data"] as ArrayList;

                if (list.Count > 0)
                {
                    container = list[0] as Hashtable;
                    areaName = container["FName"].ToString();
                    areaId = container["id"].ToString();

                }
            }

            // With no search hit, a new community is created under a city zone.
            if (string.IsNullOrEmpty(areaId))
            {
                // The zone list is fetched once per poster instance and cached. Each link's k
                // attribute is the zone id and v its name, and a repeated key overwrites the
                // earlier entry.
                if (dictZones == null)
                {
                    dictZones = new Dictionary<string, string>();
                    string listArea = "http://esf." + this.CityId + ".qq.com/my/c=service&m=zone_list";
                    string body = PostHelper.DownloadString(listArea, listArea);
                    HtmlDocument doc = HtmlDocument.Create(body);
                    foreach (HtmlElement ele in doc.GetElementsByTagName("a"))
                    {
                        string key = ele.GetAttributeString("k", string.Empty);
                        string value = ele.GetAttributeString("v", string.Empty);
                        dictZones[key] = value;
                    }
                }

                string zoneName = null;
                string zoneId = null;
                // The first zone is the default, replaced by the first zone whose name contains
                // CommName. For zones {1: A区, 2: B区} and CommName B区, the loop sets 1/A区, then
                // switches to 2/B区 and stops.
                foreach (var v in dictZones)
                {
                    if (string.IsNullOrEmpty(zoneName))
                    {
                        zoneId = v.Key;
                        zoneName = v.Value;
                    }
                    if (CrawlHelper.ContainsString(v.Value, CurrentHouseData.CommName))
                    {
                        zoneId = v.Key;
                        zoneName = v.Value;
                        break;
                    }
                }
                HousePostWebPage createAreaPage = new HousePostWebPage();
                createAreaPage.SetValue("city_zone_id", zoneId);
                createAreaPage.SetValue("name", CurrentHouseData.AreaName);
                createAreaPage.SetValue("address", CurrentHouseData.Address);
                string createUrl = "http://esf." + this.CityId + ".qq.com/c=service&m=community_create";
                PostHelper.PostForm(createUrl, CurUrl, createAreaPage, null, ref responseStr);

                container = JSON.JsonDecode(responseStr) as Hashtable;
                Hashtable tip = container != null ? container["tip"] as Hashtable : null;
                // Here tip.code "1" signals success, unlike the "0" the listing submit expects.
                if (tip != null && tip["code"].ToString() == "1")
                {
                    Hashtable data = container["data"] as Hashtable;
                    areaId = data["community_id"].ToString();
                    areaName = CurrentHouseData.AreaName;
                }
                else
                {
                    // Kept for WriteForm, which passes it to PostNext when areaId is still empty.
                    _errorMsg = tip != null ? tip["message"].ToString() : GetErrorMsg(responseStr, "GetAreaInfo:");
                }


            }
        }

        Dictionary<string, string> dictZones = null;
        /// <summary>
        /// Tries the agent (store) form first, then the personal form; a page counts as the listing
        /// form only if it contains 标题. CurUrl is left on whichever page was loaded, and WriteForm,
        /// UploadImages and GetAreaInfo use it as their base URL.
        /// </summary>
        protected override void PostHouseData()
        {
            CurUrl = this.CurrentHouseData.DataType == HouseDataType.Sell ? sellStoreUrl : rentStoreUrl;
            Thread.Sleep(10000);
            string body = this.PostHelper.DownloadString(CurUrl, CurUrl);

            if (!string.IsNullOrEmpty(body) && body.Contains("标题"))
            {
                WriteForm(body);
            }
            else
            {
                CurUrl = this.CurrentHouseData.DataType == HouseDataType.Sell ? sellUrl : rentUrl;
                body = this.PostHelper.DownloadString(CurUrl, CurUrl);
                if (body.Contains("标题"))
                {
                    WriteForm(body);
                    return;
                }
                // Neither page showed the form, so the scraped error ends this item through
                // PostNext.
                string msgStr = GetErrorMsg(body, "PostHouseData:");
                PostNext(msgStr);
            }
        }


    }
}
