/*
 * Five kinds of inventory audit entry, pinned to the integers 0 through 4.
 */
namespace lanlara.src.EventManagers
{
    public enum InventoryAuditKind
    {
        Taken = 0,
        Returned = 1,
        RestoreFailed = 2,
        RefusedOverwrite = 3,
        ParkedRestored = 4,
    }
}
