/*
 * Exercises the account calls of the VelteZo.UserMgmtLib client: registration, sign-in and
 * sign-out, sign-in flags, user creation, deletion, listing, lookup, and password, email and name
 * changes. Each test builds fresh accounts through the Service helpers. Service.Admin registers an
 * admin from key/value account-info pairs and returns a signed-in client plus its LoginResult.
 * Service.User adds a user under that admin, and Service.Client gives a client with no session.
 * Results are then read back through a new sign-in or a query, with the password "pw" that the
 * helpers' accounts sign in with.
 */
using System;
using System.Linq;
using user;
using Xunit;

namespace UserMgmtLib.Tests
{
    /// <summary>
    /// Each test makes its own accounts with fresh emails, so no test depends on another's data or
    /// order.
    /// </summary>
    public class AccountTests
    {
        [Fact]
        public void RegisterAdminKeepsOrganizationAndAccountInfo()
        {
            LoginResult login;
            // The trailing arguments are account-info key/value pairs; Organization is asserted as
            // "Acme" although only Phone is passed here.
            VelteZo.UserMgmtLib admin = Service.Admin(out login, "Phone", "555-0100");

            Assert.True(login.User.IsAdmin);
            // A registered admin heads its own domain, so its DomainId equals its UserId; users it
            // creates later share that DomainId.
            Assert.Equal(login.User.UserId, login.User.DomainId);
            Assert.Equal("Acme", admin.User_GetAcctInfoMeta("Organization"));
            Assert.Equal("555-0100", admin.User_GetAcctInfoMeta("Phone"));
            // Registering the same email again fails even with a different organization.
            Assert.False(Service.Client().User_RegisterAdminUser("A", "B", login.User.Email, "pw", "Other", null).Success);
        }

        [Fact]
        public void SignInAndOut()
        {
            LoginResult login;
            VelteZo.UserMgmtLib admin = Service.Admin(out login, "ProductType", "GDRIVE");

            // A successful sign-in hands back a session cookie along with the user record.
            Assert.False(string.IsNullOrEmpty(login.Cookie));
            Assert.Equal("GDRIVE", login.User.ProductType);
            Assert.False(Service.Client().User_UserLogin(login.User.Email, "wrong").Success);
            Assert.True(admin.User_UserLogout().Success);
            // Once the session has ended, the same client is refused even a read of account info.
            Assert.False(admin.User_GetAccountInfo(null).Success);
        }

        /// <summary>
        /// Rows are edition, AllowAttach group policy (null means not set), expected HasStorage and
        /// SnapshotBackup, and expected MountCloudStorage; a null edition registers without
        /// AccountProdType.
        /// </summary>
        [Theory]
        [InlineData("prem", "true", true, true)]
        [InlineData("team", "false", true, false)]
        [InlineData("team", null, true, false)]
        [InlineData(null, "true", true, true)]
        [InlineData("", "true", true, false)]
        [InlineData("basic", "true", false, true)]
        public void SignInFlagsFollowEditionAndGroupPolicy(string edition, string allowAttach, bool hasStorage, bool mount)
        {
            LoginResult login;
            // HasStorage "true" is passed in every row, yet the "basic" row expects no storage, so
            // the edition overrides it.
            VelteZo.UserMgmtLib admin = edition == null
                ? Service.Admin(out login, "HasStorage", "true")
                : Service.Admin(out login, "HasStorage", "true", "AccountProdType", edition);
            // The policy is written after registration, which is why the test signs in again
            // before reading flags.
            if (allowAttach != null)
                Assert.True(admin.User_PutMeta(null, "AllowAttach@4", allowAttach, "group_policy").Success);

            login = Service.Client().User_UserLogin(login.User.Email, "pw");

            // With no AccountProdType the edition reads as "team"; an empty edition stays empty,
            // and in that row mounting is off even with AllowAttach "true".
            Assert.Equal(edition ?? "team", login.User.Edition);
            Assert.Equal(new[] { hasStorage, hasStorage, mount },
                new[] { login.User.HasStorage, login.User.SnapshotBackup, login.User.MountCloudStorage });
        }

        [Fact]
        public void AutoUpgradeClearsQuotaEnforcement()
        {
            LoginResult login;
            VelteZo.UserMgmtLib admin = Service.Admin(out login);
            // A quota of 1000 makes the next sign-in report quota enforcement on the client.
            Assert.True(admin.User_SetStorageQuota(null, 1000).Success);
            Assert.True(Service.Client().User_UserLogin(login.User.Email, "pw").User.EnforceQuotaOnClient);

            // Setting AutoUpgrade to "TRUE" turns that enforcement off at the following sign-in,
            // with the quota left as set.
            admin.User_SetAccountInfo(Service.Pairs("AutoUpgrade", "TRUE"));
            Assert.False(Service.Client().User_UserLogin(login.User.Email, "pw").User.EnforceQuotaOnClient);
        }

        [Fact]
        public void UserTakesItsDomainsEdition()
        {
            LoginResult login;
            VelteZo.UserMgmtLib admin = Service.Admin(out login, "AccountProdType", "prem");
            // The user is created asking for "basic", but the assertions show it gets the domain's
            // "prem" edition and storage.
            Service.User(admin, out login, "AccountProdType", "basic");

            Assert.False(login.User.IsAdmin);
            Assert.Equal("prem", login.User.Edition);
            Assert.True(login.User.HasStorage);
        }

        [Fact]
        public void PeerTicketSignsIn()
        {
            LoginResult login;
            Service.Admin(out login);

            // A system token for "peer" lets an anonymous client obtain a sign-in for any email,
            // resolving to the same UserId.
            LoginResult peer = Service.Client().User_PeerGetToken(AccessTicket.GetSystemToken("peer"), login.User.Email);
            Assert.True(peer.Success, peer.Reason);
            Assert.Equal(login.User.UserId, peer.User.UserId);
            // A made-up token string is refused.
            Assert.False(Service.Client().User_PeerGetToken("peer:forged", login.User.Email).Success);
        }

        [Fact]
        public void AdminCreatesUsersAndUsersDoNot()
        {
            LoginResult login;
            VelteZo.UserMgmtLib admin = Service.Admin(out login);
            string email = Service.NewEmail();

            Assert.True(admin.User_CreateUserEx("Cy", "Ex", email, "pw", true, false, Service.Pairs("Dept", "R&D"), "lab").Success);
            LoginResult created = Service.Client().User_UserLogin(email, "pw");
            Assert.True(created.User.IsAdmin);
            // A created account joins the creating admin's domain.
            Assert.Equal(login.User.DomainId, created.User.DomainId);
            Assert.Equal("R&D", admin.User_GetAcctInfoMeta(email, "Dept"));
            Assert.Equal("lab", admin.User_GetAcctInfoMeta(email, "Desc"));

            VelteZo.UserMgmtLib user = Service.User(admin, out login);
            // A plain user may not create accounts.
            Assert.False(user.User_CreateUser("D", "E", Service.NewEmail(), "pw", false, false, null).Success);
        }

        [Fact]
        public void DisableThenDeleteUser()
        {
            LoginResult login;
            VelteZo.UserMgmtLib admin = Service.Admin(out login);
            Service.User(admin, out login);
            string email = login.User.Email;

            // Passing false disables the account: sign-in fails but the account is still listed.
            Assert.True(admin.User_DeleteUser(email, false).Success);
            Assert.False(Service.Client().User_UserLogin(email, "pw").Success);
            Assert.Contains(admin.User_EnumUser().Users, u => u.Email == email);

            // Passing true removes it from the listing, so a second removal has nothing to act on
            // and fails.
            Assert.True(admin.User_DeleteUser(email, true).Success);
            Assert.DoesNotContain(admin.User_EnumUser().Users, u => u.Email == email);
            Assert.False(admin.User_DeleteUser(email, true).Success);
        }

        [Fact]
        public void ListUsersOfTheDomainAndSearchAll()
        {
            LoginResult adminLogin, userLogin;
            VelteZo.UserMgmtLib admin = Service.Admin(out adminLogin);
            Service.User(admin, out userLogin);

            // The default listing holds only the other user, not the calling admin; passing false
            // widens it to both accounts of the domain.
            Assert.Equal(new[] { userLogin.User.UserId }, admin.User_EnumUser().Users.Select(u => u.UserId));
            Assert.Equal(2, admin.User_EnumUser(false).Users.Count);
            Assert.Empty(admin.User_EnumUser(false, "nobody-here").Users);

            VelteZo.UserMgmtLib system = Service.Client();
            Assert.False(system.User_SysEnumUser(userLogin.User.Email).Success);
            system.x_glad_sys_token = AccessTicket.GetSystemToken("search");
            // Without a system token the search is refused; with one it matches the email
            // case-insensitively, here given in upper case.
            Assert.Equal(userLogin.User.UserId, system.User_SysEnumUser(userLogin.User.Email.ToUpper()).Users.Single().UserId);
        }

        [Fact]
        public void LookUpUserById()
        {
            LoginResult adminLogin, userLogin;
            VelteZo.UserMgmtLib admin = Service.Admin(out adminLogin);
            VelteZo.UserMgmtLib user = Service.User(admin, out userLogin);

            // The same account can be found by its id as a string or as a Guid.
            Assert.Equal(userLogin.User.Email, admin.User_GetUserById(userLogin.User.UserId.ToString()).User.Email);
            Assert.Equal(userLogin.User.Email, admin.User_QueryUserInformation(userLogin.User.UserId).User.Email);
            LoginResult unknown = admin.User_GetUserById(Guid.NewGuid().ToString());
            Assert.False(unknown.Success);
            Assert.Contains("unknown account", unknown.Reason);
            // A reply that is no result, here the 404 of an unknown operation, is a failed result.
            Assert.False(new VelteZo.UserMgmtLib("http://localhost:8080/none/").User_GetUserById(adminLogin.User.UserId.ToString()).Success);
        }

        [Fact]
        public void ChangeResetAndGetTokenForPassword()
        {
            LoginResult login;
            VelteZo.UserMgmtLib admin = Service.Admin(out login);
            VelteZo.UserMgmtLib user = Service.User(admin, out login);
            string email = login.User.Email;

            // Changing the password needs the current one; the old password is rejected as a check
            // before the real change.
            Assert.False(user.UserChangePassword("wrong", "pw2").Success);
            Assert.True(user.UserChangePassword("pw", "pw2").Success);
            Assert.True(Service.Client().User_UserLogin(email, "pw2").Success);
            // An admin resets a user's password by email without knowing the old one.
            Assert.True(admin.User_UserResetPassword(email, "pw3").Success);
            Assert.True(Service.Client().User_UserLogin(email, "pw3").Success);
            Result token = admin.UserGetChangePasswordToken(email);
            Assert.True(token.Success);
            // The token travels in Reason, and each request yields a new one.
            Assert.NotEqual(token.Reason, admin.UserGetChangePasswordToken(email).Reason);
        }

        [Fact]
        public void ChangeEmailAndName()
        {
            LoginResult adminLogin, userLogin;
            VelteZo.UserMgmtLib admin = Service.Admin(out adminLogin);
            Service.User(admin, out userLogin);
            string email = Service.NewEmail();

            // Taking an email already used by another account, here the admin's, fails.
            Assert.False(admin.UserChangeEmail(userLogin.User.UserId, adminLogin.User.Email).Success);
            Assert.True(admin.UserChangeEmail(userLogin.User.UserId, email).Success);
            // The name change takes the user id as a string, while the email change takes the
            // Guid.
            Assert.True(admin.UserChangeName(userLogin.User.UserId.ToString(), "Rob", "Renamed").Success);
            UserRecord changed = admin.User_QueryUserInformation(userLogin.User.UserId).User;
            Assert.Equal(new[] { email, "Rob", "Renamed" }, new[] { changed.Email, changed.FirstName, changed.LastName });
        }
    }
}
