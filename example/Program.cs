// Uses the library against a user-management service, such as the stand-in in stubs/UserService.
//     Example.exe [service root]      (default http://localhost:8080/rest/)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using user;
using VelteZo;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : "http://localhost:8080/rest/";
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string adminEmail = "admin-" + tag + "@example.com", userEmail = "user-" + tag + "@example.com";
            UserMgmtLib admin = new UserMgmtLib(root);

            List<NamedValue> info = new List<NamedValue>
            {
                new NamedValue { Name = "AccountProdType", Value = "team" },
                new NamedValue { Name = "UserPlan", Value = "3" },
                new NamedValue { Name = "PaypalProfileId", Value = "P-" + tag }
            };
            Print("register admin", admin.User_RegisterAdminUser("Ann", "Admin", adminEmail, "secret", "Acme", info));

            LoginResult login = admin.User_UserLogin(adminEmail, "secret");
            Print("sign in", login);
            Console.WriteLine("  edition {0}, storage {1}, snapshots {2}, mount {3}", login.User.Edition,
                login.User.HasStorage, login.User.SnapshotBackup, login.User.MountCloudStorage);

            Print("put meta", admin.User_PutMeta(null, "Theme", "dark", "prefs"));
            Console.WriteLine("  meta Theme = " + admin.User_GetMeta(null, "Theme", "prefs").MetaList[0].Value);

            Print("create user", admin.User_CreateUser("Bob", "User", userEmail, "secret", false, true, null));
            foreach (UserRecord record in admin.User_EnumUser(false).Users)
                Console.WriteLine("  user {0} {1} <{2}>", record.FirstName, record.LastName, record.Email);

            VelteZoDescriptor home = admin.User_GetHomeStorage(userEmail);
            foreach (KeyValuePair<string, string> property in home.Properties)
                Console.WriteLine("  home storage {0} = {1}", property.Key, property.Value);

            // The portal's part: the namespace service is found beside the portal page's address.
            string portal = root.Substring(0, root.TrimEnd('/').LastIndexOf('/')) + "/portal/storage.aspx";
            HttpContext.Current = new HttpContext(new HttpRequest("", portal, ""), new HttpResponse(TextWriter.Null));
            Result added;
            try
            {
                added = admin.User_AddStorageNameSpace("webdav", "<Storage><Url>https://dav.example.com/</Url></Storage>");
            }
            finally
            {
                HttpContext.Current = null;
            }
            Print("add storage through the namespace service", added);
            Console.WriteLine("  storages: " + string.Join(", ", admin.App_EnumStorage().Select(n => n.Name)));

            Print("add share", admin.User_AddShare("Reports", "/reports", true, 60));
            foreach (Share share in admin.User_EnumPublishedShare().Shares)
                Console.WriteLine("  share {0} at {1}, expires {2}", share.Name, share.DirLocation, share.Expires);

            QuotaResult quota = admin.User_ReportChange(true, "/reports/q1.pdf", 0, 2048);
            Print("report change", quota);
            quota = admin.User_GetStorageQuota(null);
            Console.WriteLine("  quota {0}, used {1}", quota.Quota, quota.Used);

            // The gateway holds no paid profile for this account, so the upgrade is refused.
            Console.WriteLine("upgrade by two users: " + admin.UpgradeUserPlan(2));

            Print("sign out", admin.User_UserLogout());
        }

        private static void Print(string step, Result result)
        {
            Console.WriteLine("{0}: {1}{2}", step, result.Success ? "ok" : "failed", result.Success ? "" : " (" + result.Reason + ")");
        }
    }
}
