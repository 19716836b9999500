/*
 * Seven bracket match states, valued 0 to 6, from pending to void.
 */
namespace lanlara.src.Tournaments
{
    public enum BracketMatchState
    {
        Pending = 0,
        AwaitingReady = 1,
        Starting = 2,
        Live = 3,
        Done = 4,
        Bye = 5,
        Void = 6,
    }
}
