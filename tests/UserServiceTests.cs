/*
 * Tests that users and roles saved through UserService are read back by Session: password and PIN
 * logins, stored credentials kept when the input is blank, a duplicate username refused, and role
 * permissions read at login.
 */
using System.Linq;
using TorraLia.Models;
using TorraLia.Services;
using Xunit;

namespace TorraLia.Tests
{
    public class UserServiceTests
    {
        [Fact]
        public void UserSavedWithPasswordAndPinThatSessionAccepts()
        {
            TestDb.Use();
            int role = UserService.Roles().First(r => r.Name == "Garson").Id;
            var u = new User { FullName = "Test Garson", Username = "testgarson", RoleId = role, IsActive = true, Color = "#F97316" };
            // SaveUser returns null on success and fills u.Id, which the later login checks
            // compare against.
            Assert.Null(UserService.SaveUser(u, "gizli1", "8642"));
            Assert.Contains(UserService.Users(), x => x.Id == u.Id && x.RoleName == "Garson");

            Assert.Equal(u.Id, Session.LoginWithPassword("testgarson", "gizli1")?.Id);
            Assert.Equal(u.Id, Session.LoginWithPin("8642")?.Id);

            // blank password and PIN keep the stored ones
            u.Phone = "0555 000 11 22";
            Assert.Null(UserService.SaveUser(u, "", ""));
            Assert.Equal(u.Id, Session.LoginWithPassword("testgarson", "gizli1")?.Id);

            var dup = new User { FullName = "Başka", Username = "testgarson", RoleId = role, IsActive = true };
            // A username already taken gives back a message, and dup.Id stays 0 because nothing
            // was saved.
            Assert.NotNull(UserService.SaveUser(dup, "x1234", ""));
            Assert.Equal(0, dup.Id);
            // Logging out clears the session so that a later test does not start logged in.
            Session.Logout();
        }

        [Fact]
        public void RolePermissionsSavedAreReadAtNextLogin()
        {
            TestDb.Use();
            var r = new Role { Name = "Test Rol", Permissions = "" };
            UserService.SaveRole(r);
            var u = new User { FullName = "Rol Deneme", Username = "roldeneme", RoleId = r.Id, IsActive = true };
            Assert.Null(UserService.SaveUser(u, "rol1234", ""));

            // The permissions change after the user exists, and the login below must read the
            // updated role. So raporlar is allowed and ayarlar, which is not listed, is refused.
            r.Permissions = "raporlar,musteriler";
            UserService.SaveRole(r);
            Session.LoginWithPassword("roldeneme", "rol1234");
            Assert.True(Session.Can("raporlar"));
            Assert.False(Session.Can("ayarlar"));

            // a role in use, or a seeded one, is not deleted
            Assert.NotNull(UserService.DeleteRole(r.Id));
            Assert.NotNull(UserService.DeleteRole(UserService.Roles().First(x => x.Name == "Kurye").Id));
            Session.Logout();
        }
    }
}
