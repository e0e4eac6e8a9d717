/*
 * Each poster's jobs through its public calls against the stand-in sites: the login with a wrong
 * and a right password, CheckLogin, and a sale and a rental with two photos each, found on the
 * stand-in's own listing page at the url and id that the poster reported.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace HouseClient.Tests
{
    /// <summary>
    /// Holds the steps every poster test shares: a failed and a successful login, then checks on
    /// the posted pages.
    /// </summary>
    public static class Listing
    {
        /// <summary>Fails a login with a wrong password, then logs in, checks CheckLogin and posts the houses.</summary>
        public static PostResult LogInAndPost<T>(string user, string password, string wrongPasswordMessage, params HouseData[] houses)
            where T : HousePostBase, new()
        {
            // A separate poster with the password "bad" and no houses must raise exactly one login
            // event, carrying the site's own message.
            Assert.Equal(new[] { wrongPasswordMessage }, StandIn.Post(StandIn.Poster<T>(user, "bad")).Logins);
            T poster = StandIn.Poster<T>(user, password);
            // The right login and the posting both happen inside one Post call.
            PostResult result = StandIn.Post(poster, houses);
            // Exactly one login event, with success, is expected even though several houses are
            // posted.
            Assert.Equal(new[] { "ok" }, result.Logins);
            // CheckLogin is asked after posting, so the session must still hold.
            Assert.True(poster.CheckLogin());
            return result;
        }

        /// <summary>Checks the listing's page at the reported url and returns it.</summary>
        public static string AssertPosted(HousePostStatus status, string title, string price, string photo, string encoding = "utf-8")
        {
            // On failure the assertion shows the poster's message.
            Assert.True(status.IsSuccess, status.Message);
            // The page is read without the poster's cookies, so it must be visible to any visitor.
            string page = StandIn.Get(status.Url, encoding);
            Assert.Contains(title, page);
            Assert.Contains(price, page);
            // Exactly two matches of the photo prefix means both photos from StandIn.House were
            // uploaded and shown.
            Assert.Equal(2, Regex.Matches(page, Regex.Escape(photo)).Count);
            return page;
        }
    }

    /// <summary>
    /// Expects the sale price in 万元 and the rent per month, in different URL folders.
    /// </summary>
    public class Life0834PostTests
    {
        [Fact]
        public void LogsInAndPostsASaleAndARental()
        {
            PostResult result = Listing.LogInAndPost<Life0834Post>("life", "pw1", "您的用户名或密码有误",
                StandIn.House(HouseDataType.HSell, "西昌出售", 85, "邛海花园"), StandIn.House(HouseDataType.HRent, "西昌出租", 1200, "邛海花园"));
            Listing.AssertPosted(result.Items[0], "西昌出售", "85万元", "src='/d/file/p/");
            Listing.AssertPosted(result.Items[1], "西昌出租", "1200元/月", "src='/d/file/p/");
            // The sale goes under /fangchan/3/ and the rental under /fangchan/2/. The file name is
            // the reported id.
            Assert.EndsWith("/fangchan/3/" + result.Items[0].Id + ".html", result.Items[0].Url);
            Assert.EndsWith("/fangchan/2/" + result.Items[1].Id + ".html", result.Items[1].Url);
        }
    }

    /// <summary>
    /// The sale here is HouseDataType.Sale rather than HSell.
    /// </summary>
    public class Lz0830ePostTests
    {
        [Fact]
        public void LogsInAndPostsASaleAndARentalAddingTheCommunity()
        {
            PostResult result = Listing.LogInAndPost<Lz0830ePost>("lz", "pw2", "用户名或密码错误",
                StandIn.House(HouseDataType.Sale, "泸州出售", 66, "酒城花园"), StandIn.House(HouseDataType.HRent, "泸州出租", 900, "酒城花园"));
            // Prices show as bare numbers in table cells, and photos are shown by absolute address
            // on the image host.
            string sale = Listing.AssertPosted(result.Items[0], "泸州出售", "<td>66</td>", "<img src=\"http://img.0830e.com/upload/");
            string rent = Listing.AssertPosted(result.Items[1], "泸州出租", "<td>900</td>", "<img src=\"http://img.0830e.com/upload/");
            Assert.Contains("<th>id</th><td>" + result.Items[0].Id + "</td>", sale);
            // The map point comes from the community the poster added ("1,2" for a listing without one).
            Assert.Contains("<th>map</th><td>1,2</td>", sale);
            // The rental finds that community and adds no second one.
            Assert.Contains(Regex.Match(sale, "<th>xqid</th><td>\\d+</td>").Value, rent);
        }
    }

    public class SuiningwangPostTests
    {
        [Fact]
        public void LogsInSignsAndPostsAPublishedAndAHeldThread()
        {
            // The rental that the test expects to be held for review rather than published.
            HouseData held = StandIn.House(HouseDataType.HRent, "遂宁出租", 800, "河东小区");
            // Its content carries a link, unlike the sale.
            held.Content = "详见 http://example.invalid/";
            // The wrong-password text includes the count of tries left.
            PostResult result = Listing.LogInAndPost<SuiningwangPost>("sn", "pw3", "登录失败，您还可以尝试 4 次",
                StandIn.House(HouseDataType.HSell, "遂宁出售", 55, "河东小区"), held);

            HousePostStatus published = result.Items[0];
            Assert.True(published.IsSuccess);
            // A published thread's URL ends in /id.
            Assert.EndsWith("/" + published.Id, published.Url);
            // These pages are read as gbk, not the default utf-8.
            string page = StandIn.Get(published.Url, "gbk");
            Assert.Contains("遂宁出售", page);
            Assert.Contains("出售价格：55万元", page);
            Assert.Contains("分类 39", page);

            Assert.True(result.Items[1].IsSuccess);
            // A held thread gets a URL of the form thread-id-1-1.html instead.
            Assert.EndsWith("/thread-" + result.Items[1].Id + "-1-1.html", result.Items[1].Url);
            page = StandIn.Get(result.Items[1].Url, "gbk");
            Assert.Contains("（审核中）", page);
            // The rent line repeats the payment as digits, the format of Payment.ToString.
            Assert.Contains("租金价格：800元/月(押1付3)", page);
        }
    }

    public class CqQQPostTests
    {
        [Fact]
        public void LogsInWithTheVerifyCodeAndPostsWithAKnownAndANewCommunity()
        {
            // Account 10001 has no captcha flag, so no ImageCodeRequested handler is attached.
            PostResult result = Listing.LogInAndPost<CqQQPost>("10001", "pw4", "您输入的帐号或密码不正确，请重新输入。",
                StandIn.House(HouseDataType.Sell, "重庆出售", 120, "龙湖花园"), StandIn.House(HouseDataType.HRent, "重庆出租", 2500, "观音桥新城"));
            string sale = Listing.AssertPosted(result.Items[0], "重庆出售", "<td>120</td>", "<img src=\"/photo/");
            string rent = Listing.AssertPosted(result.Items[1], "重庆出租", "<td>2500</td>", "<img src=\"/photo/");
            // The reported id is the URL's id parameter.
            Assert.EndsWith("&id=" + result.Items[0].Id, result.Items[0].Url);
            // 龙湖花园 is posted with community id 1.
            Assert.Contains("<th>community_id</th><td>1</td>", sale);
            Assert.Contains("<th>community_name</th><td>观音桥新城</td>", rent);
            // 观音桥新城 goes by name only and does not borrow id 1.
            Assert.DoesNotContain("<th>community_id</th><td>1</td>", rent);
        }

        [Fact]
        public void LogsInWithATypedCaptchaAfterAWrongOne()
        {
            // 10002 is the account started with the captcha flag.
            CqQQPost poster = StandIn.Poster<CqQQPost>("10002", "pw5");
            List<Image> images = new List<Image>();
            List<string> answers = new List<string>();
            // The first answer is wrong on purpose. Its callback then fetches two new images, one
            // through each ReGetImageCode form, and answers with the right code.
            poster.ImageCodeRequested += e =>
            {
                images.Add(e.Image);
                poster.InputImageCodeCallback("zzzz", (ok, msg) =>
                {
                    answers.Add(msg);
                    poster.ReGetImageCode(image => images.Add(image));
                    images.Add(poster.ReGetImageCode());
                    poster.InputImageCodeCallback(StandIn.Captcha("10002", 3), (ok2, msg2) => answers.Add(ok2 ? "ok" : msg2));
                });
            };
            // The wrong code is reported only through the callback; LoginCompleted fires once,
            // with success.
            Assert.Equal(new[] { "ok" }, StandIn.Post(poster).Logins);
            Assert.Equal(new[] { "您输入的验证码不正确，请重新输入。", "ok" }, answers);
            // The requested image and the two re-fetched ones must all be non-empty.
            Assert.Equal(3, images.FindAll(i => i != null && i.Width > 0).Count);
        }

        [Fact]
        public void ReportsAFailedLoginWhenTheCheckGivesNoUin()
        {
            CqQQPost poster = StandIn.Poster<CqQQPost>("10009", "pw");
            // Any code is accepted here; the test is about the check finding no uin.
            poster.ImageCodeRequested += e => poster.InputImageCodeCallback("abcd", (ok, msg) => { });
            // With no message from the site, the login reports StringResource.FormError.
            Assert.Equal(new[] { StringResource.FormError }, StandIn.Post(poster).Logins);
        }
    }

    public class ProgramTests
    {
        [Fact]
        public void MainPostsTheExampleListing()
        {
            // Runs the built SiChuan.exe under mono with a poster name, user, password and the
            // example listing file.
            ProcessStartInfo start = new ProcessStartInfo("mono", "SiChuan.exe Lz0830ePost main pw6 \""
                + Path.Combine(StandIn.Root, "src", "SiChuan", "Examples", "sale.xml") + "\"")
            {
                WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["http_proxy"] = StandIn.ProxyUrl;
            string output;
            using (Process program = Process.Start(start))
            {
                // Output is read to its end before WaitForExit, so a full output pipe cannot block
                // the child while the test waits.
                output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
            }
            // The success line gives the listing's URL in group 1.
            Match posted = Regex.Match(output, "发布成功：南湖花园三室两厅精装修 (\\S+) id=\\d+");
            Assert.True(posted.Success, output);
            // The contact name from the example file must appear on the posted page.
            Assert.Contains("<td>张先生</td>", StandIn.Get(posted.Groups[1].Value));
        }
    }
}
