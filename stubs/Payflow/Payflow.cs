// Stand-in for the payment gateway's client SDK (namespaces PayPal.Payments.*), which no
// registry serves. It holds only the members that UserMgmtLib calls and makes no network call.
// It stands for a billing service, so it answers unpaid: recurring profiles live in one static
// store that starts empty, and only a test's own call adds one. An inquiry or a modify of a
// profile it does not hold is refused.
using System;
using System.Collections.Generic;
using PayPal.Payments.DataObjects;

namespace PayPal.Payments.DataObjects
{
    public class UserInfo
    {
        public UserInfo(string User, string Vendor, string Partner, string Password) { }
    }

    public class PayflowConnectionData
    {
        public PayflowConnectionData() { }
        public PayflowConnectionData(string HostAddress) { }
    }

    public class Currency
    {
        public decimal Amount;

        public Currency(decimal Amount, string CurrencyCode)
        {
            this.Amount = Amount;
        }
    }

    public class Invoice
    {
        public Currency Amt;
    }

    public class RecurringInfo
    {
        public string ProfileName;
        public string OrigProfileId;
        public string Start;
        public string PayPeriod;
        public int Term;
        public string OptionalTrx;
        public Currency OptionalTrxAmt;
        public string PaymentHistory;
    }

    public class TransactionResponse
    {
        public int Result;
    }

    public class RecurringResponse
    {
        public string NextPayment;
        public string Amt;
        public string Status;
        public string PayPeriod;
        public string ProfileName;
    }

    public class Response
    {
        public TransactionResponse TransactionResponse;
        public RecurringResponse RecurringResponse;
    }
}

namespace PayPal.Payments.Common.Utility
{
    public static class PayflowUtility
    {
        public static string RequestId
        {
            get { return Guid.NewGuid().ToString("N"); }
        }
    }
}

namespace PayPal.Payments.Transactions
{
    /// <summary>
    /// The gateway's recurring profiles by profile id, and the optional sales charged to them.
    /// </summary>
    public static class RecurringProfiles
    {
        public static readonly Dictionary<string, RecurringResponse> Held = new Dictionary<string, RecurringResponse>();
        public static readonly List<KeyValuePair<string, decimal>> Sales = new List<KeyValuePair<string, decimal>>();

        /// <summary>
        /// Refused (result 1, no recurring response) unless the profile is held.
        /// </summary>
        internal static Response Answer(RecurringInfo info, Action<RecurringResponse> change)
        {
            RecurringResponse profile;
            Response response = new Response();
            response.TransactionResponse = new TransactionResponse();
            if (info.OrigProfileId == null || !Held.TryGetValue(info.OrigProfileId, out profile))
            {
                response.TransactionResponse.Result = 1;
                return response;
            }

            change(profile);
            response.RecurringResponse = profile;
            return response;
        }
    }

    public class RecurringInquiryTransaction
    {
        private readonly RecurringInfo info;

        public RecurringInquiryTransaction(UserInfo User, PayflowConnectionData Connection, RecurringInfo RecurInfo, string RequestId)
        {
            info = RecurInfo;
        }

        public Response SubmitTransaction()
        {
            return RecurringProfiles.Answer(info, profile => { });
        }
    }

    public class RecurringModifyTransaction
    {
        private readonly RecurringInfo info;
        private readonly Invoice invoice;

        public RecurringModifyTransaction(UserInfo User, PayflowConnectionData Connection, RecurringInfo RecurInfo, Invoice Invoice, object Tender, string RequestId)
        {
            info = RecurInfo;
            invoice = Invoice;
        }

        public Response SubmitTransaction()
        {
            return RecurringProfiles.Answer(info, profile =>
            {
                if (invoice != null && invoice.Amt != null)
                    profile.Amt = invoice.Amt.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (info.Start != null)
                    profile.NextPayment = info.Start;
                if (info.PayPeriod != null)
                    profile.PayPeriod = info.PayPeriod;
                if (info.ProfileName != null)
                    profile.ProfileName = info.ProfileName;
                if (info.OptionalTrx == "S" && info.OptionalTrxAmt != null)
                    RecurringProfiles.Sales.Add(new KeyValuePair<string, decimal>(info.OrigProfileId, info.OptionalTrxAmt.Amount));
            });
        }
    }
}
