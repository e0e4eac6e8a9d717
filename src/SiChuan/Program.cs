/*
 * Logs in to one site with the poster named on the command line and posts the listing files,
 * printing the login outcome and each listing's outcome. A captcha is saved as an image file and
 * its code read from the console.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml.Serialization;
using HouseClient;

namespace SiChuan
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: SiChuan.exe CqQQPost|Life0834Post|Lz0830ePost|SuiningwangPost USER PASSWORD LISTING.xml...");
                return;
            }
            HousePostBase poster = (HousePostBase)Activator.CreateInstance(typeof(HousePostBase).Assembly.GetType("HouseClient." + args[0], true));
            poster.CurrentSiteUser = new SiteUser { UserName = args[1], Password = args[2] };
            poster.DisplayName = ConfigurationManager.AppSettings["DisplayName"];
            poster.MobileNo = ConfigurationManager.AppSettings["MobileNo"];
            poster.CityId = ConfigurationManager.AppSettings["CityId"];
            List<HouseData> houses = new List<HouseData>();
            for (int i = 3; i < args.Length; i++)
            {
                houses.Add(Load(args[i]));
            }
            poster.LoginCompleted += (ok, msg) => Console.WriteLine(ok ? "登录成功" : "登录失败：" + msg);
            poster.ItemPosted += (house, status) => Console.WriteLine(status.IsSuccess
                ? "发布成功：" + house.Title + " " + status.Url + " id=" + status.Id
                : "发布失败：" + house.Title + " " + status.Message);
            poster.ImageCodeRequested += e => AskImageCode(poster, e.Image, e.Title);
            poster.Post(houses);
        }

        /// <summary>Reads a listing file; its photos' paths are relative to the file.</summary>
        static HouseData Load(string file)
        {
            using (StreamReader reader = new StreamReader(file))
            {
                HouseData house = (HouseData)new XmlSerializer(typeof(HouseData)).Deserialize(reader);
                foreach (HouseImage image in house.AllImages)
                {
                    image.LocalImage = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), image.LocalImage);
                }
                return house;
            }
        }

        /// <summary>Saves the captcha, reads the typed code and answers it; a wrong code asks again with a new image.</summary>
        static void AskImageCode(HousePostBase poster, Image image, string title)
        {
            string file = Path.GetFullPath("imagecode.png");
            image.Save(file, ImageFormat.Png);
            Console.WriteLine(title + "（图片：" + file + "）：");
            poster.InputImageCodeCallback(Console.ReadLine(), (ok, msg) =>
            {
                if (!ok)
                {
                    Console.WriteLine(msg);
                    AskImageCode(poster, poster.ReGetImageCode(), title);
                }
            });
        }
    }
}
