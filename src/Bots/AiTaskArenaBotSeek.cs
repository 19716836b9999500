using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace lanlara.src.Bots
{
    /// <summary>
    /// The game's "seek the target" AI task, with one question replaced: which entities may
    /// a bot consider a target? On top of the game's own check, the candidate must be an
    /// opponent in the bot's running match.
    /// </summary>
    public class AiTaskArenaBotSeek : AiTaskSeekEntity
    {
        public AiTaskArenaBotSeek(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
            : base(entity, taskConfig, aiConfig)
        {
        }

        public override bool IsTargetableEntity(Entity e, float range)
        {
            // Short-circuit order matters: the game's own range and visibility check runs first,
            // so the match lookup in IsOpponent only happens for candidates that already pass it.
            return base.IsTargetableEntity(e, range) && BotMatchLink.IsOpponent(entity, e);
        }
    }
}
