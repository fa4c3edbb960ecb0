/*
 * Maps one userssecurity row holding a user id, a control name and a state. A restriction is built
 * for a user, saved one row at a time, read back for one user or for every user, and a user's rows
 * are deleted all at once.
 */
using Warehouse.Data;

namespace Warehouse.Business.Entities
{
    /// <summary>A named control (a menu, a screen, an action) stored for a user in userssecurity.</summary>
    public class UserRestriction
    {
        UserRestriction()
        {
        }

        public UserRestriction(long userId, string name, UserRestrictionState state)
        {
            UserId = userId;
            // A null name becomes an empty string, so this constructor never leaves Name null.
            Name = name ?? string.Empty;
            State = state;
        }

        [DbColumn("ID")] long Id { get; set; }
        [DbColumn("UserID")] public long UserId { get; set; }
        [DbColumn("ControlName")] public string Name { get; set; } = string.Empty;
        [DbColumn("State")] UserRestrictionState State { get; set; }

        public void CommitChanges() => BusinessDomain.DataAccessProvider.SaveEntity("userssecurity", this);

        /// <summary>The restrictions stored for the user, whatever their state.</summary>
        public static List<UserRestriction> GetByUser(long userId) =>
            BusinessDomain.DataAccessProvider.ExecuteList<UserRestriction>("SELECT * FROM userssecurity WHERE UserID = @userId ORDER BY ID", new DbParam("userId", userId));

        /// <summary>The restrictions of every user.</summary>
        public static List<UserRestriction> GetAll() =>
            BusinessDomain.DataAccessProvider.ExecuteList<UserRestriction>("SELECT * FROM userssecurity ORDER BY UserID, ID");

        /// <summary>
        /// Deletes every row of that user, whatever its control name or state, in one statement;
        /// other users' rows stay.
        /// </summary>
        public static void DeleteRestrictions(long userId) =>
            BusinessDomain.DataAccessProvider.ExecuteNonQuery("DELETE FROM userssecurity WHERE UserID = @userId", new DbParam("userId", userId));
    }
}
