/*
 * Writes a Payment as 押 and 付 followed by Chinese numerals for its two month counts.
 */
using HouseClient;

namespace HouseSpider.HouseBLL
{
    public static class PaymentExtensions
    {
        /// <summary>
        /// Indexes 0 to 12 only; any other count throws.
        /// </summary>
        private static readonly string[] Numbers = { "零", "一", "二", "三", "四", "五", "六", "七", "八", "九", "十", "十一", "十二" };

        /// <summary>The payment in Chinese numerals, such as 押一付三.</summary>
        public static string To58String(this Payment payment)
        {
            // Deposit 1 and PayNum 3 give 押一付三.
            return "押" + Numbers[payment.Deposit] + "付" + Numbers[payment.PayNum];
        }
    }
}
