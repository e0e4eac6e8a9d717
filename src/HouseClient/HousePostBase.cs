/*
 * The base of every site poster. It holds the site account, the contact details, the city, the
 * listing in hand and an HTTP helper made with the site's page encoding. Post logs in when
 * CheckLogin says no, then posts the listings one after another; the host hears the login outcome,
 * each listing's outcome and each captcha request through the events below.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Openlab.Common.Web;
using HouseSpider.HousePost;

namespace HouseClient
{
    public abstract class HousePostBase
    {
        protected static Random _ran = new Random();
        protected bool _isLogin = false;
        protected Action<bool, string> InputImageCodeCallbackHandler = null;
        private List<HouseData> houseList = new List<HouseData>();
        private int houseIndex = 0;

        protected HousePostBase(Encoding encoding)
        {
            PostHelper = new HttpHelper(encoding);
        }

        public HttpHelper PostHelper { get; private set; }
        public SiteUser CurrentSiteUser { get; set; }
        public HouseData CurrentHouseData { get; private set; }
        public string CityId { get; set; }
        public string MobileNo { get; set; }
        public string DisplayName { get; set; }
        protected string CurUrl { get; set; }

        /// <summary>The login outcome: success, and the site's message on failure.</summary>
        public event Action<bool, string> LoginCompleted;
        /// <summary>One listing's outcome.</summary>
        public event Action<HouseData, HousePostStatus> ItemPosted;
        /// <summary>The site asks for a typed captcha; answer through InputImageCodeCallback.</summary>
        public event Action<InputImageCodeArgs> ImageCodeRequested;

        /// <summary>Logs in unless CheckLogin says this poster already is, then posts each listing.</summary>
        public void Post(List<HouseData> houses)
        {
            houseList = houses;
            houseIndex = 0;
            if (CheckLogin())
            {
                LoginCallback(true, string.Empty);
            }
            else
            {
                LoginProc();
            }
        }

        protected abstract void LoginProc();

        protected abstract void PostHouseData();

        public virtual bool CheckLogin()
        {
            return _isLogin;
        }

        /// <summary>Whether the page at url, fetched with the current cookies, holds text.</summary>
        protected bool CheckLogin(string url, string text)
        {
            return PostHelper.DownloadString(url, url).Contains(text);
        }

        protected void LoginCallback(bool ok, string msg)
        {
            _isLogin = ok;
            if (LoginCompleted != null)
            {
                LoginCompleted(ok, msg);
            }
            if (ok)
            {
                DoNext();
            }
        }

        protected void DoNext()
        {
            if (houseIndex < houseList.Count)
            {
                CurrentHouseData = houseList[houseIndex++];
                PostHouseData();
            }
        }

        protected void ItemPostStop(HousePostStatus status)
        {
            if (ItemPosted != null)
            {
                ItemPosted(CurrentHouseData, status);
            }
            DoNext();
        }

        /// <summary>The listing in hand failed with the site's message; go on with the next.</summary>
        protected void PostNext(string errorMsg)
        {
            ItemPostStop(new HousePostStatus { Message = errorMsg });
        }

        protected void UserInputImageCode(InputImageCodeArgs args)
        {
            if (ImageCodeRequested != null)
            {
                ImageCodeRequested(args);
            }
        }

        public virtual void InputImageCodeCallback(string code, Action<bool, string> callback)
        {
            InputImageCodeCallbackHandler = callback;
        }

        public virtual Image ReGetImageCode()
        {
            return null;
        }

        public virtual void ReGetImageCode(Action<Image> callback)
        {
            callback(ReGetImageCode());
        }

        /// <summary>The lower-case hex md5 of text, each char hashed as one byte.</summary>
        protected string md5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.GetEncoding("iso-8859-1").GetBytes(text));
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLower();
            }
        }

        /// <summary>Posts the image file and the form values as multipart data and returns the response body.</summary>
        protected string UploadImage(HouseImage image, Dictionary<string, string> formValues, string fileName, string url, string referer, string fileField, string contentType)
        {
            return PostHelper.PostMultipart(url, referer, formValues, fileField, fileName ?? Path.GetFileName(image.LocalImage), contentType, File.ReadAllBytes(image.LocalImage));
        }

        public static string GetContextUrl(string baseUrl, string relative)
        {
            if (string.IsNullOrEmpty(relative))
            {
                return baseUrl;
            }
            return new Uri(new Uri(baseUrl), relative).AbsoluteUri;
        }
    }
}
