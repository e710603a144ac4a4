using PayPal.Payments.DataObjects;
using PayPal.Payments.Transactions;
using VelteZo;
using Xunit;

namespace UserMgmtLib.Tests
{
    /// <summary>
    /// Every test that touches the gateway stand-in's store is in this class, so they run one at
    /// a time.
    /// </summary>
    public class BillingTests
    {
        [Fact]
        public void QueryRecurringInfoAnswersAHeldProfileOnly()
        {
            RecurringProfiles.Held.Clear();
            Assert.Null(VelteZo.UserMgmtLib.QueryRecurringInfo("P-query"));

            RecurringProfiles.Held["P-query"] = new RecurringResponse { NextPayment = "01152027", Amt = "49.90", Status = "ACTIVE", PayPeriod = "MONT", ProfileName = "Acme" };
            user.UserBillingInfo info = VelteZo.UserMgmtLib.QueryRecurringInfo("P-query");

            Assert.Equal(new[] { "01152027", "49.90", "ACTIVE", "MONT", "Acme" },
                new[] { info.NEXTPAYMENT, info.AMT, info.STATUS, info.PAYPERIOD, info.PROFILENAME });
        }
    }
}
