/*
 * Holds six string constants used as behavior keys, one per behavior; each constant's value is
 * identical to its own identifier.
 */
namespace lanlara.src.EventPlacesManagers.Places
{
    public static class BehaviorKeys
    {
        public const string Spleef = "Spleef";
        public const string Parkour = "Parkour";
        public const string KingOfTheHill = "KingOfTheHill";
        public const string HungerGames = "HungerGames";
        public const string CaptureTheFlag = "CaptureTheFlag";
        public const string MurderMystery = "MurderMystery";
    }
}
