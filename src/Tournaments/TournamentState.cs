/*
 * Six tournament states, valued 0 to 5, from draft to cancelled.
 */
namespace lanlara.src.Tournaments
{
    public enum TournamentState
    {
        Draft = 0,
        Signup = 1,
        Seeded = 2,
        Running = 3,
        Finished = 4,
        Cancelled = 5,
    }
}
