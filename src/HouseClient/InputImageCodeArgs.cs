using System.Drawing;
using HouseClient;

namespace HouseSpider.HousePost
{
    /// <summary>A captcha that the host is asked to read and answer through the poster's InputImageCodeCallback.</summary>
    public class InputImageCodeArgs
    {
        public InputImageCodeArgs(HousePostBase poster, Image image, string title)
        {
            Poster = poster;
            Image = image;
            Title = title;
        }

        public HousePostBase Poster { get; private set; }
        public Image Image { get; private set; }
        public string Title { get; private set; }
    }
}
