/*
 * Lets an admin set the index and finish flag of the parkour checkpoint block they stand on. The
 * handler checks the place, whether it is in use and the block entity, in that order. It writes
 * the two values only when every check passes, and it always answers with one result message.
 */
using lanlara.src.BlockEntities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace lanlara.src.Network
{
    /// <summary>The game modes' messages: the GUI Parkour section's checkpoint setting.</summary>
    public partial class ServerNetworkHandler
    {
        partial void RegisterModeHandlers()
        {
            OnAdmin<SetParkourCheckpointMsg>(OnSetParkourCheckpoint);
        }

        /// <summary>Gives the checkpoint block under the admin's feet its index and finish flag.</summary>
        private void OnSetParkourCheckpoint(IServerPlayer admin, SetParkourCheckpointMsg msg)
        {
            var place = manager.Places.Find(msg.PlaceId);
            // The target is the block directly under the admin's feet, so the admin must stand on
            // the checkpoint block itself.
            var floor = admin.Entity.Pos.AsBlockPos.Down();
            var checkpoint = sapi.World.BlockAccessor.GetBlockEntity(floor) as BlockEntityParkourCheckpoint;
            // The first failing check wins. For example, a missing place reports no place even
            // when the block is also not a checkpoint. A null error means all three checks passed,
            // so place and checkpoint are non-null below.
            string error = place == null || !place.Contains(floor) ? Lang.Get("lanlara:no-place-at-position")
                : place.Occupied ? Lang.Get("lanlara:place-in-use")
                : checkpoint == null ? Lang.Get("lanlara:parkour-no-checkpoint")
                : null;
            if (error == null)
            {
                checkpoint.Index = msg.Index;
                checkpoint.IsFinish = msg.IsFinish;
                // MarkDirty flags the block entity as changed, so the new index and finish flag
                // are kept and synced to clients.
                checkpoint.MarkDirty();
            }
            Send(new PlaceOperationResultMsg
            {
                Success = error == null,
                Message = error ?? $"Parkour {(msg.IsFinish ? "finish line" : "checkpoint " + msg.Index)} set on '{place.Name}' at ({floor.X}, {floor.Y}, {floor.Z}).",
                PlaceId = msg.PlaceId
            }, admin);
        }
    }
}
