/*
 * Names two kinds of duel, friendly or wager, with fixed integer values 0 and 1.
 */
namespace lanlara.src.Duels
{
    public enum DuelKind
    {
        Friendly = 0,
        Wager = 1,
    }
}
