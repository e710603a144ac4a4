/*
 * Checks the billing calls of VelteZo.UserMgmtLib against RecurringProfiles. Held maps a recurring
 * profile id to its state, and Sales collects one-off charges as id/amount pairs. Each test puts a
 * profile in Held, runs a query or upgrade, then reads back the profile's amount and period, the
 * sales for that id, and the account info the upgrade wrote. Account setup goes through
 * Service.Admin with plan, edition and profile pairs. An id never put in Held, "P-unpaid", stands
 * for a profile the gateway does not know.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PayPal.Payments.DataObjects;
using PayPal.Payments.Transactions;
using user;
using Xunit;

namespace UserMgmtLib.Tests
{
    /// <summary>
    /// Every test that touches the gateway stand-in's store is in this class, so they run one at
    /// a time.
    /// </summary>
    public class BillingTests
    {
        /// <summary>
        /// Adds a recurring profile to the gateway and returns its id.
        /// </summary>
        private static string Hold(string period, string amount)
        {
            // The "N" format gives 32 hex digits without dashes, so each test's profile id is
            // unique and Sales can be filtered to that test alone.
            string id = "P-" + Guid.NewGuid().ToString("N");
            // NextPayment uses MMddyyyy, the same format the premium test builds from the current
            // date.
            RecurringProfiles.Held[id] = new RecurringResponse { NextPayment = "01152027", Amt = amount, Status = "ACTIVE", PayPeriod = period, ProfileName = "Acme" };
            return id;
        }

        /// <summary>
        /// Yields nothing when no sale was made for the id, which several tests assert with
        /// Assert.Empty.
        /// </summary>
        private static IEnumerable<decimal> Sales(string id)
        {
            return RecurringProfiles.Sales.Where(s => s.Key == id).Select(s => s.Value);
        }

        private static double Number(string text)
        {
            // Invariant culture keeps "20.5" parsing as twenty and a half whatever the machine's
            // culture.
            return double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        }

        [Fact]
        public void QueryRecurringInfoAnswersAHeldProfileOnly()
        {
            // Clearing first makes the null answer hold no matter which profiles earlier tests
            // left behind.
            RecurringProfiles.Held.Clear();
            Assert.Null(VelteZo.UserMgmtLib.QueryRecurringInfo("P-query"));

            RecurringProfiles.Held["P-query"] = new RecurringResponse { NextPayment = "01152027", Amt = "49.90", Status = "ACTIVE", PayPeriod = "MONT", ProfileName = "Acme" };
            UserBillingInfo info = VelteZo.UserMgmtLib.QueryRecurringInfo("P-query");

            // Every field comes back as the text that was held, with no reformatting.
            Assert.Equal(new[] { "01152027", "49.90", "ACTIVE", "MONT", "Acme" },
                new[] { info.NEXTPAYMENT, info.AMT, info.STATUS, info.PAYPERIOD, info.PROFILENAME });
        }

        [Fact]
        public void ProductQueryRecurringInfoAnswersAHeldProfileOnly()
        {
            string id = Hold("YEAR", "99");

            Assert.Equal("99", VelteZo.UserMgmtLib.ProductQueryRecurringInfo(id).AMT);
            Assert.Null(VelteZo.UserMgmtLib.ProductQueryRecurringInfo("P-unpaid"));
        }

        [Fact]
        public void UpdateBillingPlanChangesAHeldProfileAndSellsOnlyAPositiveAmount()
        {
            string id = Hold("MONT", "10");
            VelteZo.UserMgmtLib lib = Service.Client();

            // The sale of 107.784 is recorded as 107.78, rounded to cents, while the new amount of
            // 20.5 is stored as "20.5".
            Assert.True(lib.UpdateBillingPlan(107.784m, 20.5, "New", id, "02012027", "YEAR"));
            RecurringResponse profile = RecurringProfiles.Held[id];
            Assert.Equal(new[] { "20.5", "02012027", "YEAR", "New" }, new[] { profile.Amt, profile.NextPayment, profile.PayPeriod, profile.ProfileName });
            // A zero sale still updates the profile but charges nothing, so only the first sale
            // remains.
            Assert.True(lib.UpdateBillingPlan(0m, 21, "New", id, "02012027", "YEAR"));
            Assert.Equal(new[] { 107.78m }, Sales(id));

            // A profile the gateway does not know makes the update fail.
            Assert.False(lib.UpdateBillingPlan(1m, 21, "New", "P-unpaid", "02012027", "YEAR"));
        }

        [Fact]
        public void UpgradeToPremiumMovesToYearlyPremiumBilling()
        {
            string id = Hold("MONT", "14.97");
            LoginResult login;
            VelteZo.UserMgmtLib admin = Service.Admin(out login, "UserPlan", "3", "PaypalProfileId", id);

            // With three users the yearly amount is 3 × 9.99 × 12 × 0.9 = 323.676, held as
            // "323.68" while RecurringAmount keeps the unrounded figure.
            Assert.True(admin.UpgradeToPremium());
            RecurringResponse profile = RecurringProfiles.Held[id];
            Assert.Equal("323.68", profile.Amt);
            // The period becomes yearly and the next payment moves one year from today.
            Assert.Equal(new[] { "YEAR", DateTime.Now.AddYears(1).ToString("MMddyyyy") }, new[] { profile.PayPeriod, profile.NextPayment });
            Assert.Equal(3 * 9.99 * 12 * 0.9, Number(admin.User_GetAcctInfoMeta("RecurringAmount")), 3);
            Assert.Equal(new[] { "3", "Prem", "Prof", "30", "YEAR" },
                new[] { "UserPlan", "AccountProdType", "AccountProdSubType", "StoragePlan", "RecurringPeriod" }.Select(admin.User_GetAcctInfoMeta));
            // Premium only changes the recurring profile; no one-off sale is made.
            Assert.Empty(Sales(id));
        }

        [Fact]
        public void UpgradeToPremiumRefusesWithoutPlanProfileOrPayment()
        {
            string id = Hold("MONT", "14.97");
            LoginResult login;
            // The cases are no user plan, no profile id, a plan that is not a number, and a
            // profile the gateway does not hold.
            foreach (string[] info in new[]
            {
                new[] { "PaypalProfileId", id },
                new[] { "UserPlan", "3" },
                new[] { "UserPlan", "three", "PaypalProfileId", id },
                new[] { "UserPlan", "3", "PaypalProfileId", "P-unpaid" }
            })
            {
                Assert.False(Service.Admin(out login, info).UpgradeToPremium());
            }
            // No refused upgrade touches the held profile's amount.
            Assert.Equal("14.97", RecurringProfiles.Held[id].Amt);
        }

        /// <summary>
        /// Rows are edition, sub type, period, expected one-off sale, expected new recurring amount
        /// and expected storage plan, each starting from a 100 recurring amount and three users.
        /// </summary>
        [Theory]
        [InlineData(null, null, "YEAR", 107.78, 207.784, 30)]
        [InlineData(null, null, "MONT", 0, 109.98, 30)]
        [InlineData("prof", null, "MONT", 9.98, 100, 30)]
        [InlineData("prem", null, "YEAR", 215.78, 539.46, 50)]
        [InlineData("prem", "prof", "YEAR", 107.78, 539.46, 50)]
        [InlineData("team", null, "YEAR", 172.58, 431.46, 30)]
        public void UpgradeUserPlanPricesEachEdition(string edition, string subType, string period, double sale, double recurring, int storagePlan)
        {
            string id = Hold(period, "100");
            List<string> info = new List<string> { "UserPlan", "3", "StoragePlan", "30", "PaypalProfileId", id };
            if (edition != null)
                info.AddRange(new[] { "AccountProdType", edition });
            if (subType != null)
                info.AddRange(new[] { "AccountProdSubType", subType });
            LoginResult login;
            VelteZo.UserMgmtLib admin = Service.Admin(out login, info.ToArray());

            // Adding 2 users to the plan of 3 returns the new total of 5.
            Assert.Equal(5, admin.UpgradeUserPlan(2));
            Assert.Equal(Math.Round(recurring, 2), Number(RecurringProfiles.Held[id].Amt), 3);
            // DefaultIfEmpty turns "no sale" into 0, and Single fails the test if more than one
            // sale was made.
            Assert.Equal(sale, (double)Sales(id).DefaultIfEmpty().Single(), 2);
            Assert.Equal(recurring, Number(admin.User_GetAcctInfoMeta("RecurringAmount")), 3);
            Assert.Equal(new[] { "5", storagePlan.ToString() }, new[] { admin.User_GetAcctInfoMeta("UserPlan"), admin.User_GetAcctInfoMeta("StoragePlan") });
        }

        [Fact]
        public void UpgradeUserPlanRefusesAnUnknownEditionOrAnUnpaidProfile()
        {
            string id = Hold("MONT", "100");
            LoginResult login;

            // The "basic" edition and an unknown profile both return -1 and leave the held amount
            // at 100.
            Assert.Equal(-1, Service.Admin(out login, "UserPlan", "3", "PaypalProfileId", id, "AccountProdType", "basic").UpgradeUserPlan(2));
            Assert.Equal(-1, Service.Admin(out login, "UserPlan", "3", "PaypalProfileId", "P-unpaid").UpgradeUserPlan(2));
            Assert.Equal("100", RecurringProfiles.Held[id].Amt);
        }

        [Theory]
        [InlineData("YEAR", "false", 50, 164.584)]
        [InlineData("MONT", "false", 50, 105.98)]
        [InlineData("MONT", "true", -1, 100)]
        public void UpgradeStoragePlanAddsTenPerUnitUnlessBringingOwnCloud(string period, string byoc, int storagePlan, double recurring)
        {
            string id = Hold(period, "100");
            LoginResult login;
            VelteZo.UserMgmtLib admin = Service.Admin(out login, "StoragePlan", "30", "BYOC", byoc, "PaypalProfileId", id);

            // Two units raise the storage plan from 30 to 50, ten per unit; with BYOC "true" the
            // call returns -1 and the amount stays 100.
            Assert.Equal(storagePlan, admin.UpgradeStoragePlan(2));
            Assert.Equal(Math.Round(recurring, 2), Number(RecurringProfiles.Held[id].Amt), 3);
            // A storage upgrade only changes the recurring amount, never making a one-off sale.
            Assert.Empty(Sales(id));
        }
    }
}
