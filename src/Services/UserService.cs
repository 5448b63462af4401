/*
 * Manages login accounts and the roles whose permission strings they carry. Every write runs in
 * Db.Tx, logs to Audit and calls Db.Touch with "users". Methods that can refuse return a warning
 * text, or null on success, and their checks run before any row is written.
 */
using System;
using System.Collections.Generic;
using TorraLia.Data;
using TorraLia.Models;

namespace TorraLia.Services
{
    /// <summary>Kullanıcılar ve roller. Yetki değişiklikleri bir sonraki girişte geçerli olur.</summary>
    public static class UserService
    {
        /// <summary>Pasifler dahil tüm kullanıcılar, rol adı ve yetkileriyle.</summary>
        public static List<User> Users() =>
            Db.Query<User>("SELECT u.*, r.Name AS RoleName, r.Permissions FROM Users u JOIN Roles r ON r.Id = u.RoleId ORDER BY u.FullName", null);

        public static List<Role> Roles() => Db.Query<Role>("SELECT * FROM Roles ORDER BY Id", null);

        public static int SaveRole(Role r)
        {
            return Db.Tx(s =>
            {
                // Id 0 inserts and writes the identity back onto r. A null Permissions is stored
                // as an empty string on both insert and update, and the audit text concatenates
                // the raw value, which C# treats as empty when null.
                if (r.Id == 0)
                    r.Id = s.Scalar<int>("INSERT INTO Roles(Name, Permissions) OUTPUT INSERTED.Id VALUES(@Name,@Permissions)", new { r.Name, Permissions = r.Permissions ?? "" });
                else
                    s.Exec("UPDATE Roles SET Name=@Name, Permissions=@Permissions WHERE Id=@Id", new { r.Name, Permissions = r.Permissions ?? "", r.Id });
                Audit.Log(s, "Rol", r.Name + ": " + r.Permissions);
                Db.Touch(s, "users");
                return r.Id;
            });
        }

        /// <summary>Sistem rolleri ve kullanıcısı olan roller silinmez; dönüş: uyarı metni ya da null.</summary>
        public static string DeleteRole(int id)
        {
            return Db.Tx(s =>
            {
                // The system-role check comes before the user count, so a system role gets this
                // message even when users hold it.
                if (s.Scalar<bool>("SELECT IsSystem FROM Roles WHERE Id=@id", new { id })) return "Sistem rolleri silinemez.";
                if (s.Scalar<int>("SELECT COUNT(*) FROM Users WHERE RoleId=@id", new { id }) > 0)
                    return "Bu role atanmış kullanıcılar var. Önce kullanıcılara başka rol verin.";
                // The name is read before the delete so the audit entry can still name the removed
                // role.
                string name = s.Scalar<string>("SELECT Name FROM Roles WHERE Id=@id", new { id });
                s.Exec("DELETE FROM Roles WHERE Id=@id", new { id });
                Audit.Log(s, "Rol Silindi", name);
                Db.Touch(s, "users");
                return null;
            });
        }

        /// <summary>Şifre / PIN boşsa mevcut değer korunur (yeni kullanıcıda şifre zorunlu). Dönüş: uyarı metni ya da null.</summary>
        public static string SaveUser(User u, string password, string pin)
        {
            return Db.Tx(s =>
            {
                // The uniqueness check leaves out the user's own row, so re-saving an unchanged
                // username is allowed. A new user has Id 0, so any existing row with that name
                // blocks it.
                if (s.Scalar<int>("SELECT COUNT(*) FROM Users WHERE Username=@Username AND Id<>@Id", new { u.Username, u.Id }) > 0)
                    return "Bu kullanıcı adı zaten kullanılıyor.";
                // An empty password becomes a null @pw. The PIN always goes through
                // Security.HashPin, and the stored PIN is kept on update only when that call
                // returns null. Both hashes are computed before the new-user check below.
                var args = new
                {
                    u.Id, u.FullName, u.Username, u.RoleId, u.IsActive, u.Color, u.Phone,
                    pw = string.IsNullOrEmpty(password) ? null : Security.HashPassword(password),
                    pin = Security.HashPin(pin)
                };
                if (u.Id == 0)
                {
                    // A new user needs a password because PasswordHash has no earlier value to
                    // fall back on. Returning here ends the lambda before the insert.
                    if (string.IsNullOrEmpty(password)) return "Yeni kullanıcı için şifre girin.";
                    u.Id = s.Scalar<int>(@"INSERT INTO Users(FullName, Username, PasswordHash, Pin, RoleId, IsActive, Color, Phone) OUTPUT INSERTED.Id
                        VALUES(@FullName,@Username,@pw,@pin,@RoleId,@IsActive,@Color,@Phone)", args);
                }
                else
                {
                    // ISNULL keeps the stored value whenever its parameter is null, so editing the
                    // other fields leaves the credentials as they are.
                    s.Exec(@"UPDATE Users SET FullName=@FullName, Username=@Username, RoleId=@RoleId, IsActive=@IsActive, Color=@Color, Phone=@Phone,
                        PasswordHash=ISNULL(@pw, PasswordHash), Pin=ISNULL(@pin, Pin) WHERE Id=@Id", args);
                }
                Audit.Log(s, "Kullanıcı", u.FullName + " (" + u.Username + ")");
                Db.Touch(s, "users");
                return null;
            });
        }
    }
}
