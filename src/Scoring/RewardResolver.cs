using lanlara.src.EventManagers.events;

namespace lanlara.src.Scoring
{
    /// <summary>The anti-throw rule: a match too short pays no winner reward and counts for no rating.</summary>
    public static class RewardResolver
    {
        /// <summary>True when the match ran shorter than the event's minimum (MinMatchSeconds, -1
        /// inherits the config's); outputs that minimum.</summary>
        public static bool BelowContributionGate(CANEvent ev, Config config, double elapsedSeconds, out int minElapsedSeconds)
        {
            int own = ev.Rewards.MinMatchSeconds;
            minElapsedSeconds = own >= 0 ? own : config.minMatchSeconds;
            return elapsedSeconds < minElapsedSeconds;
        }
    }
}
