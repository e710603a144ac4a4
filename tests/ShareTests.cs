/*
 * Tests published shares with per-user ACLs and a system-token listing, peer shares keyed by
 * email, and directory user search and sign-in, all against the local service the Service helper
 * starts. Each test registers a fresh admin, and a user where needed, under random emails, so
 * tests don't see each other's data. The steps run in a set order: a share is added and listed
 * before its Guid feeds the ACL calls, and every removal is checked by listing again.
 */
using System;
using System.Linq;
using user;
using Xunit;

namespace UserMgmtLib.Tests
{
    public class ShareTests
    {
        [Fact]
        public void PublishedSharesWithAclsAndTheSystemsListForAUser()
        {
            LoginResult adminLogin, userLogin;
            VelteZo.UserMgmtLib admin = Service.Admin(out adminLogin);
            Service.User(admin, out userLogin);
            Guid reader = userLogin.User.UserId;

            Assert.True(admin.User_AddShare("docs", "/docs", true, 30).Success);
            Assert.True(admin.User_AddShare("pics", "/pics", false).Success);
            Share docs = admin.User_EnumPublishedShare().Shares.Single(s => s.Name == "docs");
            Share pics = admin.User_EnumPublishedShare().Shares.Single(s => s.Name == "pics");
            // Comparing with 29 minutes rather than 30 leaves slack for the time between adding
            // the share and this check.
            Assert.True(docs.Expires > DateTime.UtcNow.AddMinutes(29));
            Assert.Null(pics.Expires);

            Assert.True(admin.User_AddShareACL(reader, docs.Guid, true, true, false).Success);
            Assert.True(admin.User_AddShareACL(reader, pics.Guid, false, true, false).Success);
            // Called with a user Guid and these flags, the listing holds both of the reader's
            // entries; the next call swaps the flags to list by a share Guid.
            Assert.Equal(2, admin.User_EnumShareACL(reader, false, true).Entries.Count);
            Assert.True(admin.User_EnumShareACL(docs.Guid, true, false).Entries.Single().AllowDeny);

            VelteZo.UserMgmtLib system = Service.Client();
            // A client with no system token is refused.
            Assert.False(system.SysEnumShareForUser(reader).Success);
            system.x_glad_sys_token = AccessTicket.GetSystemToken("shares");
            // Only docs comes back for the reader: its ACL has true as first flag, while pics has
            // false.
            Assert.Equal(new[] { docs.Guid }, system.SysEnumShareForUser(reader).Shares.Select(s => s.Guid));
            Assert.Contains(system.SysEnumShareForUser(Guid.Empty).Shares, s => s.Guid == pics.Guid);

            Assert.True(admin.User_RemoveShareACL(reader, docs.Guid).Success);
            // With the docs ACL removed the reader's system list is empty, so the list only holds
            // shares the reader has an ACL for.
            Assert.Empty(system.SysEnumShareForUser(reader).Shares);
            Assert.True(admin.User_RemoveShare(pics.Guid).Success);
            // Removing the share also dropped the pics ACL, so the reader has no entries left.
            Assert.Empty(admin.User_EnumShareACL(reader, false, true).Entries);
            // A second removal of the same share reports failure.
            Assert.False(admin.User_RemoveShare(pics.Guid).Success);
        }

        [Fact]
        public void PeerSharesWithAclsAndThoseReceived()
        {
            LoginResult login;
            VelteZo.UserMgmtLib owner = Service.Admin(out login);
            string friend = Service.NewEmail();

            // The expected sizes {0, 500} below depend on the listing keeping the order of adding:
            // dir first, then file.
            GuidResult dir = owner.User_PeerAddShare("dir", "/p/dir", true, "memo", "secret", false, 120, 500);
            GuidResult file = owner.User_PeerAddShare("file", "/p/f.txt", false, null, null, true, 120, 500);
            Assert.True(dir.Success && file.Success);
            // A directory share always sends FileSize 0.
            Assert.Equal(new[] { 0L, 500L }, owner.User_PeerEnumPublishedShare().Shares.Select(s => s.FileSize));

            // The friend's address never signed up, so peer ACLs take any email.
            Assert.True(owner.User_PeerAddShareACL(friend, dir.Guid, true, false, false, "pw").Success);
            // Peer ACLs are listed by the share's path, not by its Guid.
            PeerACLEntry entry = owner.User_PeerEnumShareACL("/p/dir").Entries.Single();
            Assert.Equal(new[] { true, false, false }, new[] { entry.CanRead, entry.CanWrite, entry.CanDelete });
            Assert.Equal(dir.Guid, owner.User_PeerEnumShareReceived(friend).Shares.Single().Guid);

            // The Guid comes first and the email second here, the reverse of the add call.
            Assert.True(owner.User_PeerRemoveShareACL(dir.Guid, friend).Success);
            Assert.Empty(owner.User_PeerEnumShareReceived(friend).Shares);
            Assert.True(owner.User_PeerRemoveShare("/p/f.txt").Success);
            Assert.Equal("dir", owner.User_PeerEnumPublishedShare().Shares.Single().Name);
            // Peer shares are removed by path, and a path with no share fails.
            Assert.False(owner.User_PeerRemoveShare("/p/none").Success);
        }

        [Fact]
        public void ListAndAuthenticateDirectoryUsers()
        {
            LoginResult adminLogin, userLogin;
            VelteZo.UserMgmtLib admin = Service.Admin(out adminLogin);
            Service.User(admin, out userLogin);
            string domain = adminLogin.User.DomainId.ToString();

            // Emails are hex digits and the letter 'o' is not a hex digit, so "bob" can't match
            // the email. The match comes from the name "Bob User", and the entry's Name holds the
            // email.
            MetaResult users = admin.User_EnumADSUsers(domain, "bob");
            Assert.Equal(userLogin.User.Email, users.MetaList.Single().Name);
            Assert.Equal("Bob User", users.MetaList.Single().Value);
            // An empty filter lists every account of the domain: the admin and the one user.
            Assert.Equal(2, admin.User_EnumADSUsers(domain, "").MetaList.Count);

            Assert.True(admin.User_AuthADSUsers(domain, userLogin.User.Email, "pw").Success);
            Assert.False(admin.User_AuthADSUsers(domain, userLogin.User.Email, "wrong").Success);
        }
    }
}
