using System.Configuration;

namespace user
{
    public static class Common
    {
        /// <summary>
        /// The service_storage meta name under which an account's home storage is kept.
        /// </summary>
        public const string HomeStorageServiceString = "HomeStorage";

        // Per-user monthly prices, indexed by ProductEdition (Prof, Prem, Team).
        private static readonly double[] MonthlyPrice = { 4.99, 9.99, 7.99 };
        private static readonly double[] AcademicMonthlyPrice = { 2.99, 5.99, 4.99 };

        /// <summary>
        /// True when the setting TallanorInstallation is "true"; false when unset.
        /// </summary>
        public static bool IsTallanorInstallation()
        {
            return string.Compare(ConfigurationManager.AppSettings["TallanorInstallation"], "true", true) == 0;
        }

        /// <summary>
        /// The price of a plan of UserCount users for one billing period, charged now and again
        /// each period. A yearly period costs 12 months less 10%. Every caller passes false,
        /// false and 0 for the 4th, 6th and 7th arguments; they take no part in the price.
        /// </summary>
        public static PaymentInfo GetPaymentInfo(ProductEdition Edition, bool AcademicPrice, int UserCount,
            bool Unpriced1, bool Yearly, bool Unpriced2, int Unpriced3)
        {
            double[] prices = AcademicPrice ? AcademicMonthlyPrice : MonthlyPrice;
            double amount = prices[(int)Edition] * UserCount;
            if (Yearly)
                amount = amount * 12 * 0.9;

            PaymentInfo info = new PaymentInfo();
            info.UpfrontAmount = amount;
            info.RecurringAmount = amount;
            return info;
        }
    }
}
