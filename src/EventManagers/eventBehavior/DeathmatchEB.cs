using lanlara.src.EventManagers.eventBehavior.abstracts;
using Vintagestory.API.Datastructures;

namespace lanlara.src.EventManagers.eventBehavior
{
    /// <summary>A plain fight: kills scored, the dead are out, the last one standing wins.</summary>
    public class DeathmatchEB : KillScoringEB
    {
        public DeathmatchEB(string name, JsonObject attributes, RunningEvent runningEvent = null)
            : base(name, attributes, runningEvent) { }
    }
}
