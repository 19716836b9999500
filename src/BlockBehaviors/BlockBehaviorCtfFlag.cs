using lanlara.src.EventManagers;
using lanlara.src.EventManagers.eventBehavior;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace lanlara.src.BlockBehaviors
{
    /// <summary>
    /// CTF flags are special — not vanilla breakable blocks. Breaking or exploding the
    /// flag of a running match is cancelled, and a short line of feedback is sent to
    /// the player who tried to break it.
    /// </summary>
    public class BlockBehaviorCtfFlag : BlockBehavior
    {
        public BlockBehaviorCtfFlag(Block block) : base(block) { }

        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer,
            float dropQuantityMultiplier, ref EnumHandling handling)
        {
            // On the client no match list is available, so the break is always cancelled there;
            // only the server decides whether this is a live flag.
            if (world.Side == EnumAppSide.Server && !IsLiveFlag(world, pos))
                return;

            // Set before the message so the break is cancelled even when the breaker is not a
            // server player.
            handling = EnumHandling.PreventDefault;
            if (world.Side == EnumAppSide.Server && byPlayer is IServerPlayer sp)
                sp.SendMessage(GlobalConstants.GeneralChatGroup,
                    Lang.Get("lanlara:ctf-flag-unbreakable"),
                    EnumChatType.Notification);
        }

        // Only the flag of a running match is tamper-proof. Any other block of this type
        // is an ordinary breakable block. Client callers skip this check and are treated
        // as live.
        private static bool IsLiveFlag(IWorldAccessor world, BlockPos pos)
        {
            CANEventManager em = (world.Api as ICoreServerAPI)
                ?.ModLoader.GetModSystem<lanlara>()?.CANEventManager;
            // With no event manager loaded there can be no running match, so the flag is treated
            // as an ordinary block.
            if (em == null) return false;

            // A snapshot is iterated so matches starting or ending meanwhile cannot invalidate the
            // loop.
            foreach (RunningEvent running in em.RunningEventsSnapshot())
            {
                // Matches still awaiting ready, searching or finished do not protect their flags.
                if (running.EventState != EventState.Running) continue;
                for (int i = 0; i < running.Behaviors.Count; i++)
                    if (running.Behaviors[i] is CaptureTheFlagEB ctf
                        && ctf.OwnsFlagAt(pos)) return true;
            }
            return false;
        }

        public override void OnBlockExploded(IWorldAccessor world, BlockPos pos, BlockPos explosionCenter,
            EnumBlastType blastType, ref EnumHandling handling)
        {
            // Same rule as breaking: only a running match's flag survives a blast.
            if (world.Side == EnumAppSide.Server && !IsLiveFlag(world, pos))
                return;

            // Cancelled silently.
            handling = EnumHandling.PreventDefault;
        }

        // Right-click takes the flag.
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer,
            BlockSelection blockSel, ref EnumHandling handling)
        {
            // Interaction is always consumed, on both sides, so right-clicking a flag never falls
            // through to default block use.
            handling = EnumHandling.PreventDefault;

            if (world.Side != EnumAppSide.Server) return true;
            if (world.Api is not ICoreServerAPI sapi) return true;
            if (byPlayer is not IServerPlayer sp) return true;
            if (blockSel?.Position == null) return true;

            CANEventManager em = sapi.ModLoader.GetModSystem<lanlara>()?.CANEventManager;
            if (em == null) return true;

            foreach (RunningEvent running in em.RunningEventsSnapshot())
            {
                if (running.EventState != EventState.Running) continue;
                // Spectators and players outside this match cannot take its flag.
                if (!running.IsActive(sp.PlayerUID)) continue;

                for (int i = 0; i < running.Behaviors.Count; i++)
                {
                    if (running.Behaviors[i] is CaptureTheFlagEB ctf
                        && ctf.TryTakeFlagAt(sp, blockSel.Position))
                    {
                        // The first behaviour that accepts the take ends the search, so one click
                        // takes at most one flag.
                        return true;
                    }
                }
            }

            // Reached when no running match claimed the click, including when the player is in
            // none.
            sapi.World.Logger.VerboseDebug("[CTF] right-click on flag at {0} matched no running match", blockSel.Position);
            return true;
        }
    }
}
