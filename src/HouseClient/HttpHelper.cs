/*
 * The HTTP client of a poster, with its browse state: the cookies, KeepAlive and the last response.
 * Pages are read and forms posted in the site's encoding. Requests go through WebRequest's default
 * proxy, which Mono takes from http_proxy. A failed request is logged and gives an empty body.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HouseClient;

namespace Openlab.Common.Web
{
    public class BrowseModel
    {
        public bool KeepAlive = true;
        public CookieContainer Cookies = new CookieContainer();
        public HttpWebResponse Response;
    }

    public class HttpHelper
    {
        private const string FormContentType = "application/x-www-form-urlencoded";

        public HttpHelper(Encoding encoding)
        {
            Encoding = encoding;
            BrowseModel = new BrowseModel();
        }

        public Encoding Encoding { get; private set; }
        public BrowseModel BrowseModel { get; private set; }
        /// <summary>The address of the last response, after redirects.</summary>
        public string Url { get; private set; }

        public string DownloadString(string url)
        {
            return DownloadString(url, null);
        }

        public string DownloadString(string url, string referer)
        {
            return Encoding.GetString(Send(url, referer, null, null));
        }

        public void PostForm(string url, HousePostWebPage page, out string body)
        {
            PostForm(url, null, page, null, out body);
        }

        /// <summary>Posts the page's fields, with contentType as the request's content type (null: url-encoded form).</summary>
        public void PostForm(string url, string referer, HousePostWebPage page, string contentType, out string body)
        {
            body = Encoding.GetString(Send(url, referer, contentType ?? FormContentType, Encoding.GetBytes(page.GetPostData(Encoding))));
        }

        /// <summary>Posts the page's fields encoded in encoding (null: the site's encoding).</summary>
        public void PostForm(string url, string referer, HousePostWebPage page, Encoding encoding, ref string body)
        {
            body = Encoding.GetString(Send(url, referer, FormContentType, Encoding.GetBytes(page.GetPostData(encoding ?? Encoding))));
        }

        public string PostMultipart(string url, string referer, Dictionary<string, string> values, string fileField, string fileName, string fileContentType, byte[] file)
        {
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            MemoryStream data = new MemoryStream();
            foreach (KeyValuePair<string, string> item in values)
            {
                Write(data, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + item.Key + "\"\r\n\r\n" + item.Value + "\r\n");
            }
            Write(data, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fileField + "\"; filename=\"" + fileName + "\"\r\nContent-Type: " + fileContentType + "\r\n\r\n");
            data.Write(file, 0, file.Length);
            Write(data, "\r\n--" + boundary + "--\r\n");
            return Encoding.GetString(Send(url, referer, "multipart/form-data; boundary=" + boundary, data.ToArray()));
        }

        private void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>The image at url, or null when none came back. data, when given, is posted.</summary>
        public Image GetImage(string url, string referer, byte[] data)
        {
            byte[] bytes = Send(url, referer, data == null ? null : FormContentType, data);
            return bytes.Length == 0 ? null : Image.FromStream(new MemoryStream(bytes));
        }

        public Cookie FindCookie(string url, string name)
        {
            return BrowseModel.Cookies.GetCookies(new Uri(url))[name];
        }

        public void SetCookie(Cookie cookie)
        {
            BrowseModel.Cookies.Add(cookie);
        }

        /// <summary>The cookies of a Set-Cookie header, which may join several cookies with commas.</summary>
        public List<Cookie> GetCookiesFromReponseHead(string setCookieHeader, string host)
        {
            List<Cookie> cookies = new List<Cookie>();
            if (string.IsNullOrEmpty(setCookieHeader))
            {
                return cookies;
            }
            // A comma starts a new cookie only where a name= follows it, not inside an expires date.
            foreach (string item in Regex.Split(setCookieHeader, @",(?=\s*[^;,=\s]+=)"))
            {
                string pair = item.Split(';')[0];
                int index = pair.IndexOf('=');
                if (index > 0)
                {
                    cookies.Add(new Cookie(pair.Substring(0, index).Trim(), pair.Substring(index + 1).Trim(), "/", host));
                }
            }
            return cookies;
        }

        private byte[] Send(string url, string referer, string contentType, byte[] data)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.CookieContainer = BrowseModel.Cookies;
                request.KeepAlive = BrowseModel.KeepAlive;
                request.AllowAutoRedirect = true;
                request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; Trident/7.0; rv:11.0) like Gecko";
                if (!string.IsNullOrEmpty(referer))
                {
                    request.Referer = referer;
                }
                if (data != null)
                {
                    request.Method = "POST";
                    request.ContentType = contentType;
                    request.ContentLength = data.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                // The response stays open to the caller, which reads its headers through BrowseModel.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                BrowseModel.Response = response;
                Url = response.ResponseUri.ToString();
                using (Stream stream = response.GetResponseStream())
                using (MemoryStream body = new MemoryStream())
                {
                    stream.CopyTo(body);
                    return body.ToArray();
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("HttpHelper.Send:" + url, ex);
                return new byte[0];
            }
        }
    }
}
