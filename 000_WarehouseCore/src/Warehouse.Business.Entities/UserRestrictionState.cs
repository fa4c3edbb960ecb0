namespace Warehouse.Business.Entities
{
    /// <summary>The state stored with a user's restriction (userssecurity.State).</summary>
    public enum UserRestrictionState
    {
        Allow
    }
}
