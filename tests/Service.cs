using System;
using System.Collections.Generic;
using user;
using Xunit;

namespace UserMgmtLib.Tests
{
    /// <summary>
    /// One stand-in service at the library's default address for the whole run, and the
    /// accounts that the tests sign in with.
    /// </summary>
    internal static class Service
    {
        private static readonly UserService.Service running = UserService.Service.Start("http://localhost:8080/");

        public static VelteZo.UserMgmtLib Client()
        {
            GC.KeepAlive(running);
            return new VelteZo.UserMgmtLib();
        }

        public static string NewEmail()
        {
            return Guid.NewGuid().ToString("N") + "@example.com";
        }

        /// <summary>
        /// Account info from names and values in turn.
        /// </summary>
        public static List<NamedValue> Pairs(params string[] namesAndValues)
        {
            List<NamedValue> pairs = new List<NamedValue>();
            for (int i = 0; i < namesAndValues.Length; i += 2)
                pairs.Add(new NamedValue { Name = namesAndValues[i], Value = namesAndValues[i + 1] });
            return pairs;
        }

        /// <summary>
        /// Registers an organization's admin with that account info (password "pw") and signs
        /// it in.
        /// </summary>
        public static VelteZo.UserMgmtLib Admin(out LoginResult login, params string[] acctInfo)
        {
            VelteZo.UserMgmtLib lib = Client();
            string email = NewEmail();
            Assert.True(lib.User_RegisterAdminUser("Ann", "Admin", email, "pw", "Acme", Pairs(acctInfo)).Success);
            login = lib.User_UserLogin(email, "pw");
            Assert.True(login.Success, login.Reason);
            return lib;
        }

        /// <summary>
        /// The admin creates a user of its domain (password "pw") and that user signs in.
        /// </summary>
        public static VelteZo.UserMgmtLib User(VelteZo.UserMgmtLib admin, out LoginResult login, params string[] acctInfo)
        {
            string email = NewEmail();
            Assert.True(admin.User_CreateUser("Bob", "User", email, "pw", false, true, Pairs(acctInfo)).Success);
            VelteZo.UserMgmtLib lib = Client();
            login = lib.User_UserLogin(email, "pw");
            Assert.True(login.Success, login.Reason);
            return lib;
        }
    }
}
