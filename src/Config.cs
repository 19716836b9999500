namespace lanlara.src
{
    /// <summary>
    /// The mod's server config, saved as "lanlara.json" in the mod config folder
    /// (AdminStateStore.ConfigFileName). Written back with defaults on every start.
    /// </summary>
    public class Config
    {
        // Admin state (AdminStateStore).
        public string[] disabledEventCodes = new string[0];
        public string[] queueBlacklistedUids = new string[0];
        /// <summary>Players an admin allowed to spectate.</summary>
        public string[] spectateGrantedUids = new string[0];

        // Reward limits and server-wide reward defaults (RewardLimitsMsg).
        /// <summary>Rewards a player can collect in a burst; 0 turns the rate cap off.</summary>
        public int rateCapBurst = 5;
        /// <summary>Hours for one reward of the burst to come back (the panel's "Refill hours / slot").</summary>
        public double rateCapRefillHours = 1;
        /// <summary>Counts the rate cap per event rather than over all events.</summary>
        public bool rateCapPerEvent;
        /// <summary>Matches shorter than this pay no rewards and count for no rating.</summary>
        public int minMatchSeconds = 30;
        /// <summary>Gives entry fees back when a match is voided.</summary>
        public bool refundForfeitOnVoid = true;
        /// <summary>Pays the participation reward to every player who did not win.</summary>
        public bool participation;
        public string winnerItemCode = "game:gear-rusty";
        public int winnerQuantity = 1;
        public string participationItemCode = "";
        public int participationQuantity;

        // Scheduler.
        public bool schedulerEnabled;
        public int schedulerIntervalMinutes = 30;
        /// <summary>Event codes the scheduler starts in turn.</summary>
        public string[] schedulerRotation = new string[0];
        public int schedulerMinPlayers = 2;
        public int maxConcurrentEvents = 2;
        /// <summary>How long the signup window the scheduler opens stays open.</summary>
        public int schedulerSignupSeconds = 60;

        /// <summary>Writes every inventory backup step to the log, not only the problems.</summary>
        public bool inventoryAuditLog;
    }
}
