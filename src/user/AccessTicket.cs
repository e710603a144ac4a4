using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace user
{
    public static class AccessTicket
    {
        /// <summary>
        /// A system token: the purpose, a colon, and the Base64 HMAC-SHA256 of the purpose under
        /// the key in the setting SystemTokenKey (empty when unset). A service checks a token by
        /// computing it again for the purpose it names.
        /// </summary>
        public static string GetSystemToken(string purpose)
        {
            string key = ConfigurationManager.AppSettings["SystemTokenKey"] ?? "";
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                byte[] mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(purpose));
                return purpose + ":" + Convert.ToBase64String(mac);
            }
        }
    }
}
