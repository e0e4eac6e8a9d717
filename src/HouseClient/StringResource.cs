namespace HouseClient
{
    public static class StringResource
    {
        /// <summary>The message when a site's answer holds no message of its own.</summary>
        public const string FormError = "提交失败，网站没有返回可识别的信息";
    }
}
