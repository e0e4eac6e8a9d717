/*
 * Tests the form page and the helpers through their public calls. The form tests cut one form out
 * of a fixed HTML string by index and check the post data a browser would send, then change a
 * select, a radio group and a checkbox group and check the fields again. They also check that the
 * same text is percent-encoded in whatever encoding is passed in. The helper tests cover reading
 * script arguments and URL parameters, resolving relative addresses, splitting a Set-Cookie
 * header, decoding JSON and deriving the listing's texts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Openlab.Common;
using Openlab.Common.Web;
using Openlab.Utils;
using Openlab.Utils.Html;
using Xunit;

namespace HouseClient.Tests
{
    public class HousePostWebPageTests
    {
        /// <summary>
        /// Holds two forms, so picking index 1 must leave out the first form's kw field. The submit
        /// button, unchecked radios and unchecked checkboxes are not posted, and the textarea's
        /// a&amp;amp;b is posted as a&amp;b.
        /// </summary>
        private const string Html = "<form><input name='kw' value='x'></form><form action='/save'>"
            + "<input type='hidden' name='h' value='1'><input name='title' value='old'><input type='submit' name='go' value='提交'>"
            + "<select name='city'><option value='1'>江阳区</option><option value='2' selected>纳溪区</option></select>"
            + "<input type='radio' name='ori' value='e' checked>东<input type='radio' name='ori' value='s'>南"
            + "<input type='checkbox' name='pay' value='1' checked>月付<input type='checkbox' name='pay' value='3'>季度付"
            + "<input type='checkbox' name='pay' value='12'>年付<textarea name='memo'>a&amp;b</textarea></form>";

        private static HousePostWebPage Page()
        {
            // Index 1 is the second form, so indexes count from 0.
            return HousePostWebPage.Create(HousePostWebPage.GetFormHtmlByIndex(Html, 1));
        }

        private static HtmlElement Input(HousePostWebPage page, string name)
        {
            // First throws if no input carries that name, which fails the test directly.
            return page.Form.GetElementsByTagName("input").First(e => e.GetAttributeString("name", null) == name);
        }

        [Fact]
        public void TheFormAtAnIndexIsPostedAsABrowserPostsIt()
        {
            // Fields appear in document order: the select gives its selected option's value 2, and
            // the textarea's & is escaped as %26.
            Assert.Equal("h=1&title=old&city=2&ori=e&pay=1&memo=a%26b", Page().GetPostData(Encoding.UTF8));
        }

        [Fact]
        public void SelectsFollowTextOrValueAndFallBackToTheDefaultIndexUnlessItIsMinusOne()
        {
            HousePostWebPage page = Page();
            HtmlElement city = page.GetFieldByName("city").Ele;
            // A default index of -1 means no fallback. Here the text matches, so the value becomes
            // 1.
            page.SetSelectByText(city, "江阳区", -1);
            Assert.Equal("1", page.GetFieldByName("city").FieldValue);
            // No option has this text, so default index 1 picks the second option, value 2.
            page.SetSelectByText(city, "无此区", 1);
            Assert.Equal("2", page.GetFieldByName("city").FieldValue);
            page.SetSelectByValue(city, "1", 1);
            Assert.Equal("1", page.GetFieldByName("city").FieldValue);
            // Value 9 is absent and the default is -1, so the select keeps the 1 set just before.
            page.SetSelectByValue(city, "9", -1);
            Assert.Equal("1", page.GetFieldByName("city").FieldValue);
        }

        [Fact]
        public void RadiosAndCheckboxesAreChosenByTheTextAfterThem()
        {
            HousePostWebPage page = Page();
            // Each radio is matched by the text that follows it: 南 follows the radio whose value
            // is s.
            page.SelectRadioByNextText(Input(page, "ori"), "南", 0);
            Assert.Equal("s", page.GetFieldByName("ori").FieldValue);
            // No radio is followed by 西 and the default is -1, so s stays selected.
            page.SelectRadioByNextText(Input(page, "ori"), "西", -1);
            Assert.Equal("s", page.GetFieldByName("ori").FieldValue);
            // With default 0 the same miss falls back to the first radio, e.
            page.SelectRadioByNextText(Input(page, "ori"), "西", 0);
            Assert.Equal("e", page.GetFieldByName("ori").FieldValue);
            // Only the boxes followed by a listed text stay checked, so 月付's pay=1 drops out. The
            // expected string then places both pay fields after memo.
            page.SelectedCheckboxByNextText(Input(page, "pay"), new List<string> { "季度付", "年付" });
            Assert.Equal("h=1&title=old&city=2&ori=e&memo=a%26b&pay=3&pay=12", page.GetPostData(Encoding.UTF8));
        }

        [Fact]
        public void FieldsArePostedInThePagesEncoding()
        {
            // A page built without a form still accepts fields through SetValue.
            HousePostWebPage page = new HousePostWebPage();
            page.SetValue("t", "房 源");
            // The same text yields different bytes in each encoding. Escapes use lowercase hex and
            // a space becomes +.
            Assert.Equal("t=%b7%bf+%d4%b4", page.GetPostData(Encoding.GetEncoding("gb2312")));
            Assert.Equal("t=%e6%88%bf+%e6%ba%90", page.GetPostData(Encoding.UTF8));
        }
    }

    public class HelperTests
    {
        [Fact]
        public void ScriptArgumentsAndUrlParametersAreReadOut()
        {
            // The quote character is passed in. Unquoted 0 is kept, and the spaces after commas
            // are dropped.
            Assert.Equal(new[] { "0", "/d/a.jpg", "a.jpg" }, HouseHelper.Instance.ParseJsParam("<script>parent.f(0, '/d/a.jpg','a.jpg');</script>", '\''));
            // A comma inside quotes does not split an argument, backslash sequences stay as
            // written, and '' gives an empty string.
            Assert.Equal(new[] { "0", "!A,B", "\\x00\\x01", "" }, HouseHelper.Instance.ParseJsParam("ptui_checkVC('0','!A,B','\\x00\\x01','');", '\''));
            // The value runs from name= to the next &.
            Assert.Equal("5000701", HouseHelper.Instance.GetUrlParamByName("http://a.com/cgi?appid=5000701&daid=108", "appid"));
            // No ? comes before the parameter, yet it is still found after the last &.
            Assert.Equal("7", HouseHelper.Instance.GetUrlParamByName("http://esf.cq.qq.com/c=house&m=detail&id=7", "id"));
            // A missing parameter gives null, not an empty string.
            Assert.Null(HouseHelper.Instance.GetUrlParamByName("http://a.com/b?x=1", "id"));
            // Takes the text after the final '/' up to the '.' that follows it.
            Assert.Equal("123", HouseIdHelper.Substring("http://a.com/fangchan/3/123.html", '/', '.'));
        }

        [Fact]
        public void AddressesResolveAgainstThePageAndAnEmptyOneIsThePageItself()
        {
            // ../ climbs out of login/, so the page's directory is member/ and the result lands
            // there.
            Assert.Equal("http://a.com/e/member/doaction.php", HousePostBase.GetContextUrl("http://a.com/e/member/login/", "../doaction.php"));
            // A leading / resolves against the host root.
            Assert.Equal("http://a.com/include/x.aspx", HousePostBase.GetContextUrl("http://a.com/my/add.aspx", "/include/x.aspx"));
            // An empty address resolves to the page URL unchanged.
            Assert.Equal("http://a.com/c=login&s=1", HousePostBase.GetContextUrl("http://a.com/c=login&s=1", ""));
        }

        [Fact]
        public void CookiesAreReadFromASetCookieHeaderHoldingSeveral()
        {
            HttpHelper helper = new HttpHelper(Encoding.UTF8);
            // The comma inside the expires value must not split a cookie, b's value keeps its own
            // '=', and attributes such as path and Domain are dropped from name and value.
            List<System.Net.Cookie> cookies = helper.GetCookiesFromReponseHead("a=1; expires=Thu, 01-Jan-2037 00:00:00 GMT; path=/,b=x=y; Domain=qq.com", "ptlogin2.qq.com");
            Assert.Equal(new[] { "a=1", "b=x=y" }, cookies.Select(c => c.Name + "=" + c.Value));
            // A null header gives an empty list rather than an exception.
            Assert.Empty(helper.GetCookiesFromReponseHead(null, "ptlogin2.qq.com"));
        }

        [Fact]
        public void JsonBecomesHashtablesAndArrayLists()
        {
            // JSON objects decode to Hashtable and arrays to ArrayList.
            Hashtable json = (Hashtable)JSON.JsonDecode("{\"tip\":{\"code\":0},\"data\":[{\"id\":\"3\"}]}");
            // The code is compared through ToString, so the check does not depend on which numeric
            // type the decoder produces.
            Assert.Equal("0", ((Hashtable)json["tip"])["code"].ToString());
            Assert.Equal("3", ((Hashtable)((ArrayList)json["data"])[0])["id"]);
        }

        [Fact]
        public void TheListingDerivesItsTexts()
        {
            // StandIn.House sets Deposit 1 and PayNum 3, which both payment strings below read.
            HouseData house = StandIn.House(HouseDataType.HRent, "t", 1, "c");
            house.Content = "<p>采光&amp;朝向<b>好</b></p>";
            house.FitmentType = "简单装修";
            // ContentText drops tags and decodes entities, so <b>好</b> becomes 好 and &amp; becomes
            // &.
            Assert.Equal("采光&朝向好", house.ContentText);
            // 简单装修 is shortened to 简装.
            Assert.Equal("简装", house.ShortGanjiFitmentType);
            Assert.Equal("押1付3", house.RentData.Payment.ToString());
            // The same 1 and 3 come out in Chinese numerals here and as digits from ToString.
            Assert.Equal("押一付三", HouseSpider.HouseBLL.PaymentExtensions.To58String(house.RentData.Payment));
        }
    }
}
