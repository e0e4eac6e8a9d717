/*
 * Starts the stand-in sites (stubs/sites.py) once for all tests, points the default proxy at them,
 * and runs a poster through its public calls as the host would.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using HouseClient;
using HouseSpider.FangCommon;

namespace HouseClient.Tests
{
    /// <summary>
    /// Collects what a poster reported through its events, in the order they fired.
    /// </summary>
    public class PostResult
    {
        /// <summary>
        /// One entry per LoginCompleted: "ok" or the failure message.
        /// </summary>
        public List<string> Logins = new List<string>();
        public List<HousePostStatus> Items = new List<HousePostStatus>();
    }

    /// <summary>
    /// The static constructor runs once, before the first use of any member, so all tests share one
    /// server and one proxy.
    /// </summary>
    public static class StandIn
    {
        public static readonly string Root = FindRoot();
        public static readonly string Photo = Path.Combine(Root, "src", "SiChuan", "Examples", "photo.jpg");
        /// <summary>
        /// Set only after the server prints its port.
        /// </summary>
        public static readonly string ProxyUrl;
        private static readonly Process server;
        private static readonly List<string> output = new List<string>();

        static StandIn()
        {
            server = Process.Start(new ProcessStartInfo("python3", "-u stubs/sites.py 0 life:pw1 lz:pw2 sn:pw3 10001:pw4 10002:pw5:captcha main:pw6")
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // The handlers hold the list itself: touching this class's statics would wait for this constructor.
            List<string> lines = output;
            // Events arrive on other threads, hence the lock. e.Data is null when the stream ends,
            // which Printed skips.
            server.OutputDataReceived += (s, e) => { lock (lines) { lines.Add(e.Data); } };
            server.ErrorDataReceived += (s, e) => { lock (lines) { lines.Add(e.Data); } };
            // Both streams are read in the background so the server never stalls on a full pipe.
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            // Blocks until the server prints its port.
            ProxyUrl = "http://127.0.0.1:" + Printed("listening on ", 1);
            WebRequest.DefaultWebProxy = new WebProxy(ProxyUrl);
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries until it finds the folder holding stubs/sites.py.
            while (!File.Exists(Path.Combine(dir, "stubs", "sites.py")))
            {
                // The trailing separator is trimmed first; otherwise GetDirectoryName of a path
                // ending in a separator returns that same folder.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }

        /// <summary>The n-th captcha code (from 1) that the QQ sign-in stand-in printed for uin.</summary>
        public static string Captcha(string uin, int n)
        {
            return Printed("captcha for " + uin + ": ", n);
        }

        /// <summary>What follows prefix on the n-th line (from 1) of the stand-in's output that starts with it.</summary>
        private static string Printed(string prefix, int n)
        {
            // Polls 200 times, 50 ms apart, for about ten seconds in all.
            for (int wait = 0; wait < 200; wait++)
            {
                lock (output)
                {
                    List<string> lines = output.FindAll(l => l != null && l.StartsWith(prefix));
                    // With n = 3, at least three matching lines must exist, and lines[2] is
                    // returned.
                    if (lines.Count >= n)
                    {
                        return lines[n - 1].Substring(prefix.Length);
                    }
                }
                Thread.Sleep(50);
            }
            // The message includes every line read so far, to show what the server did print.
            throw new TimeoutException("the stand-in printed no line " + n + " of " + prefix + ": " + string.Join("\n", output));
        }

        /// <summary>A page of a stand-in site, read as a visitor without cookies.</summary>
        public static string Get(string url, string encoding = "utf-8")
        {
            // A new client carries no cookies and sets its proxy itself.
            using (WebClient client = new WebClient { Proxy = new WebProxy(ProxyUrl), Encoding = Encoding.GetEncoding(encoding) })
            {
                return client.DownloadString(url);
            }
        }

        public static T Poster<T>(string user, string password) where T : HousePostBase, new()
        {
            // The object initializer sets these after T's parameterless constructor runs.
            return new T
            {
                CurrentSiteUser = new SiteUser { UserName = user, Password = password },
                DisplayName = "李女士",
                MobileNo = "13911112222",
                CityId = "cq"
            };
        }

        public static PostResult Post(HousePostBase poster, params HouseData[] houses)
        {
            PostResult result = new PostResult();
            // Handlers are attached before Post, and the result is returned right after Post, so
            // the tests count on the events having fired by then.
            poster.LoginCompleted += (ok, msg) => result.Logins.Add(ok ? "ok" : msg);
            poster.ItemPosted += (house, status) => result.Items.Add(status);
            poster.Post(new List<HouseData>(houses));
            return result;
        }

        /// <summary>A listing with two photos: a sale, or a whole rental paid three months at a time.</summary>
        public static HouseData House(HouseDataType type, string title, float price, string community)
        {
            HouseData house = new HouseData
            {
                DataType = type, Title = title, Price = price, Content = "<p>采光好</p>", BuildArea = 90, HouseAge = 2010,
                AreaName = community, Wymc = "江阳区", CommName = "观音桥", Address = "中山路1号", HouseOri = "南", FitmentType = "精装修"
            };
            house.HouseType.RoomCount = 2;
            house.HouseFloor.ProFloor = 3;
            house.HouseFloor.FloorNum = 7;
            // Deposit 1 and PayNum 3 give the 押1付3 that the posted rentals show.
            house.RentData.Payment.Deposit = 1;
            house.RentData.Payment.PayNum = 3;
            house.RentData.HouseHave.Add("空调");
            // The same photo file is added twice, under different titles and image types.
            house.AllImages.Add(new HouseImage { LocalImage = Photo, Title = "客厅", ImageType = HouseImageEnum.效果图 });
            house.AllImages.Add(new HouseImage { LocalImage = Photo, Title = "卧室", ImageType = HouseImageEnum.户型图 });
            return house;
        }
    }
}
