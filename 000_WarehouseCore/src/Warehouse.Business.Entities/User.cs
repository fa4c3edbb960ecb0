/*
 * Represents a signed-in user as a row of the users table, with its access level, lookups by id,
 * code, name and printed name, and its password handling. EncryptPassword turns a plain password
 * into the stored text, and CheckPassword tells which of two formats that text holds before
 * comparing. CommitChanges writes the row and then drops the user from the shared Cache, so the
 * next read by id reloads it. Lookups that may match several rows order them by Deleted, then ID.
 */
using System.Security.Cryptography;
using System.Text;
using Warehouse.Data;
using Warehouse.Data.Model;

namespace Warehouse.Business.Entities
{
    public enum UserAccessLevel
    {
        Operator = 0,
        Manager = 1,
        Administrator = 2,
        Owner = 3
    }

    /// <summary>Someone who signs in to the program.</summary>
    public class User
    {
        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Code")] public string Code { get; set; } = string.Empty;
        [DbColumn("Name")] public string Name { get; set; } = string.Empty;
        [DbColumn("Name2")] public string Name2 { get; set; } = string.Empty;
        [DbColumn("Password")] public string PasswordEncrypted { get; set; } = string.Empty;
        [DbColumn("UserLevel")] public UserAccessLevel UserLevel { get; set; }
        [DbColumn("CardNumber")] public string CardNo { get; set; } = string.Empty;
        /// <summary>
        /// A new user starts in group 1, and GroupName resolves it through UsersGroup.PathOf.
        /// </summary>
        [DbColumn("GroupID")] public long GroupId { get; set; } = 1;
        [DbColumn("LockedLocationID")] public long LockedLocationId { get; set; }
        [DbColumn("LockedLocationGroupID")] public long LockedLocationGroupId { get; set; }
        [DbColumn("DefaultPartnerID")] public long DefaultPartnerId { get; set; }
        [DbColumn("DefaultCompanyID")] public long DefaultCompanyId { get; set; }
        [DbColumn("HideItemsPurchasePrice")] public bool HideItemsPurchasePrice { get; set; }
        [DbColumn("HideItemsAvailability")] public bool HideItemsAvailability { get; set; }
        [DbColumn("AllowZeroPrices")] public bool AllowZeroPrices { get; set; }
        /// <summary>
        /// Kept as the raw column value, and GetAll lists only rows where it is 0.
        /// </summary>
        [DbColumn("Deleted")] public int DeletedDb { get; set; }

        /// <summary>"|" and the name of the user's group.</summary>
        public string GroupName => UsersGroup.PathOf(GroupId);

        public static UserCache Cache { get; } = new UserCache();

        /// <summary>
        /// Written as the first field of each stored hash, and CheckPassword takes the PBKDF2 path
        /// only when that field matches exactly.
        /// </summary>
        const string PasswordScheme = "pbkdf2-sha256";
        /// <summary>
        /// Saved inside each hash string, so CheckPassword uses the count stored with the hash
        /// rather than this constant, and changing it affects only newly encrypted passwords.
        /// </summary>
        const int PasswordIterations = 600000;

        /// <summary>
        /// How a password is kept: "pbkdf2-sha256$iterations$salt$hash" (salt and hash in Base64), the PBKDF2-SHA256
        /// of its UTF-8 text with a new random salt (an empty password is kept empty).
        /// </summary>
        public static string EncryptPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
                return string.Empty;
            // A fresh 16-byte salt per call gives the same password a different stored string
            // every time, so two stored values cannot be compared with each other.
            var salt = RandomNumberGenerator.GetBytes(16);
            return string.Join("$", PasswordScheme, PasswordIterations, Convert.ToBase64String(salt),
                Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, PasswordIterations, HashAlgorithmName.SHA256, 32)));
        }

        /// <summary>True when the password is the user's. A password kept as the hex SHA-256 of its UTF-8 text (as older versions kept it) still counts.</summary>
        public bool CheckPassword(string password)
        {
            var stored = PasswordEncrypted ?? string.Empty;
            var parts = stored.Split('$');
            // Example: "pbkdf2-sha256$600000$salt$hash" splits into four parts, and any other
            // shape, including an empty stored value, falls through to the legacy hex check.
            if (parts.Length == 4 && parts[0] == PasswordScheme && int.TryParse(parts[1], out var iterations))
            {
                // The derived length follows the stored hash, which is 32 bytes for hashes made by
                // EncryptPassword.
                var hash = Convert.FromBase64String(parts[3]);
                return !string.IsNullOrEmpty(password) && CryptographicOperations.FixedTimeEquals(hash,
                    Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[2]), iterations, HashAlgorithmName.SHA256, hash.Length));
            }
            // An empty or null password becomes an empty string here, so it matches only an empty
            // stored value.
            var legacy = string.IsNullOrEmpty(password) ? string.Empty : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
            // Case is ignored so that hex stored in either case matches the upper-case text
            // ToHexString returns.
            return string.Equals(stored, legacy, StringComparison.OrdinalIgnoreCase);
        }

        public void CommitChanges()
        {
            BusinessDomain.DataAccessProvider.SaveEntity("users", this);
            // Evicting after the save keeps later cached reads from returning the old row.
            Cache.Remove(Id);
        }

        public static User GetById(long id) => BusinessDomain.DataAccessProvider.GetById<User>("users", id);

        public static User GetByCode(string code) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<User>("SELECT * FROM users WHERE Code = @code ORDER BY Deleted, ID", new DbParam("code", code ?? string.Empty));

        public static User GetByName(string name) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<User>("SELECT * FROM users WHERE Name = @name ORDER BY Deleted, ID", new DbParam("name", name ?? string.Empty));

        /// <summary>The users that are not deleted, by name.</summary>
        public static LazyListModel<User> GetAll() =>
            BusinessDomain.DataAccessProvider.ExecuteLazyModel<User>("SELECT * FROM users WHERE Deleted = 0 ORDER BY Name");

        public class UserCache : EntityCache<User>
        {
            /// <summary>
            /// The base cache loads a user it does not hold through GetById.
            /// </summary>
            public UserCache() : base(User.GetById) { }

            /// <summary>The user whose printed name is that one (the operation type is the document being printed).</summary>
            public User GetByName2(string name2, OperationType operationType) =>
                Find(u => u.Name2 == name2, () => BusinessDomain.DataAccessProvider.ExecuteObject<User>(
                    "SELECT * FROM users WHERE Name2 = @name ORDER BY Deleted, ID", new DbParam("name", name2 ?? string.Empty)));
        }
    }
}
