using System.Configuration;
using System.Net.Mail;

namespace user
{
    public static class EmailUtils
    {
        /// <summary>
        /// Sends a mail through the SMTP host in the setting SmtpHost (localhost when unset), from
        /// the sender in the setting SmtpFrom (noreply@localhost when unset).
        /// </summary>
        public static void SendCustomerEmail(string To, string Subject, string Body, bool IsHtml)
        {
            string host = ConfigurationManager.AppSettings["SmtpHost"] ?? "localhost";
            string from = ConfigurationManager.AppSettings["SmtpFrom"] ?? "noreply@localhost";
            using (SmtpClient client = new SmtpClient(host))
            using (MailMessage mail = new MailMessage(from, To, Subject, Body))
            {
                mail.IsBodyHtml = IsHtml;
                client.Send(mail);
            }
        }
    }
}
