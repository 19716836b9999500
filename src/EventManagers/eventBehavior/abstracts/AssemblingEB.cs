using Vintagestory.API.Datastructures;

namespace lanlara.src.EventManagers.eventBehavior.abstracts
{
    /// <summary>
    /// How a lineup is put together: "teams" sides (0 = every registration is its own side), and
    /// how many sides bots top the lineup up to ("botFillToParties", 0 = none).
    /// </summary>
    public class AssemblingEB : EventBehavior
    {
        public int Teams { get; }
        public int BotFillToParties { get; set; }
        public int MaxPartiesCount { get; }

        public AssemblingEB(string name, JsonObject attributes, RunningEvent runningEvent = null)
            : base(name, attributes, runningEvent)
        {
            Teams = attributes["teams"].AsInt(0);
            BotFillToParties = attributes["botFillToParties"].AsInt(0);
            MaxPartiesCount = attributes["maxParties"].AsInt(Teams > 0 ? Teams : int.MaxValue);
        }
    }
}
