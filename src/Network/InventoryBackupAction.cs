/*
 * Inventory backup actions; the only member is RestoreParked, valued 0.
 */
namespace lanlara.src.Network
{
    public enum InventoryBackupAction
    {
        RestoreParked = 0,
    }
}
