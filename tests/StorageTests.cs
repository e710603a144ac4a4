/*
 * Tests account info, meta values, storage entries, the namespace storage path and quotas, each on
 * fresh accounts from the Service helper. Several reads pass null to mean the signed-in caller's
 * own account, and the admin writes data for its user by email.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using user;
using Xunit;

namespace UserMgmtLib.Tests
{
    public class StorageTests
    {
        [Fact]
        public void ReadAndSetAccountInfo()
        {
            LoginResult login;
            VelteZo.UserMgmtLib admin = Service.Admin(out login, "Plan", "1");

            // Plan keeps its place and takes the new value 2, Organization from registration
            // stays, and City goes on the end, as the next assertion shows.
            Assert.True(admin.User_SetAccountInfo(Service.Pairs("Plan", "2", "City", "Oslo")).Success);
            MetaResult info = admin.User_GetAccountInfo(null);
            Assert.Equal(new[] { "Plan=2", "Organization=Acme", "City=Oslo" }, info.MetaList.Select(v => v.Name + "=" + v.Value));
            // A client that never signed in can't read account info, even for a given email.
            Assert.False(Service.Client().User_GetAccountInfo(login.User.Email).Success);
        }

        [Fact]
        public void GetPutAndDeleteMeta()
        {
            LoginResult login;
            VelteZo.UserMgmtLib admin = Service.Admin(out login);
            VelteZo.UserMgmtLib user = Service.User(admin, out login);
            string email = login.User.Email;

            Assert.True(admin.User_PutMeta(email, "a", "1", "tag").Success);
            Assert.True(admin.User_PutMeta(email, "a", "2", "tag").Success);
            Assert.True(admin.User_PutMeta(email, "b", "3", "tag").Success);
            // The second put for "a" replaced 1 with 2, so the tag holds two entries, listed in
            // name order.
            Assert.Equal(new[] { "2", "3" }, user.User_GetMeta(null, null, "tag").MetaList.Select(v => v.Value));
            Assert.Equal("2", user.User_GetMeta(null, "a", "tag").MetaList.Single().Value);

            // Empty fields are left out, so the empty value matches any value.
            Assert.True(admin.User_DeleteMeta(email, "a", "tag", "").Success);
            // An empty first argument acts like null here.
            Assert.Equal(new[] { "b" }, user.User_GetMeta("", null, "tag").MetaList.Select(v => v.Name));
            // With every field empty except the tag, all of the user's entries under that tag go.
            Assert.True(user.User_DeleteMeta("", "", "tag", "").Success);
            Assert.Empty(user.User_GetMeta(null, null, "tag").MetaList);
        }

        [Fact]
        public void AddListGetAndRemoveStoragesAndReadHomeStorage()
        {
            LoginResult login;
            VelteZo.UserMgmtLib admin = Service.Admin(out login);
            VelteZo.UserMgmtLib user = Service.User(admin, out login);

            VelteZoDescriptor home = admin.User_GetHomeStorage(login.User.Email);
            Assert.Equal("/home/" + login.User.Email, home.Properties["Path"]);
            // A null email yields a null descriptor, not a failed result.
            Assert.Null(admin.User_GetHomeStorage(null));

            Assert.True(user.User_AddStorage("s3", "<d><Bucket>b1</Bucket></d>").Success);
            AppNode added = user.App_EnumStorage().Single(n => n.Name == "s3");
            Assert.Equal("<d><Bucket>b1</Bucket></d>", user.App_GetStorage(added.Guid).Value);
            // An unknown Guid also yields null.
            Assert.Null(user.App_GetStorage(Guid.NewGuid()));

            Assert.True(user.User_RemoveStorage("s3").Success);
            // Once s3 is removed only the home storage is left.
            Assert.Equal(new[] { Common.HomeStorageServiceString }, user.App_EnumStorage().Select(n => n.Name));
        }

        [Fact]
        public void AddStorageThroughTheNamespaceServiceFromAPortalRequest()
        {
            LoginResult login;
            VelteZo.UserMgmtLib admin = Service.Admin(out login);

            Result added;
            // The call runs with a current HTTP request under /portal/, and its output goes to
            // TextWriter.Null. The finally clears the context so it does not carry into later
            // code.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost:8080/portal/x.aspx", ""), new HttpResponse(TextWriter.Null));
            try
            {
                added = admin.User_AddStorageNameSpace("dav", "<d/>");
            }
            finally
            {
                HttpContext.Current = null;
            }

            Assert.True(added.Success, added.Reason);
            Assert.Equal("<d/>", admin.App_EnumStorage().Single(n => n.Name == "dav").Value);
        }

        [Fact]
        public void SetAndReadQuotasUpdateUsedAndReportChanges()
        {
            LoginResult login;
            VelteZo.UserMgmtLib admin = Service.Admin(out login);
            VelteZo.UserMgmtLib user = Service.User(admin, out login);

            Assert.True(admin.User_SetStorageQuota(login.User.Email, 5000).Success);
            Assert.Equal(5000, user.User_GetStorageQuota(null).Quota);
            // This sets the quota to 6000 and the used amount to 100, overriding the 5000 set
            // above.
            Assert.True(user.User_UpdateQuotaUsed_Namespace(6000, 100).Success);

            // The used amount moves by new size minus old size: 100 - 10 + 50 = 140.
            QuotaResult quota = user.User_ReportChange(true, "/a.txt", 10, 50);
            Assert.Equal(new[] { 6000L, 140L }, new[] { quota.Quota, quota.Used });
            // With the flag false the same rule holds: 140 - 10 + 0 = 130.
            Assert.Equal(130, user.User_ReportChange(false, "/a.txt", 10, 0).Used);
            user.User_ReportDirChange("/docs");
            // The directory change left the used amount at 130. The admin can look the user up by
            // its UserId string.
            Assert.Equal(130, admin.User_GetStorageQuota(login.User.UserId.ToString()).Used);
            Assert.False(Service.Client().User_ReportChange(true, "/a.txt", 0, 1).Success);
            // Nothing listens on port 1. The test only needs this call not to throw.
            new VelteZo.UserMgmtLib("http://localhost:1/rest/").User_ReportDirChange("/docs");
        }
    }
}
