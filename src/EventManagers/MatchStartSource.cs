/*
 * Three sources a match start can come from, valued 0 to 2.
 */
namespace lanlara.src.EventManagers
{
    public enum MatchStartSource
    {
        Queue = 0,
        ForceStart = 1,
        External = 2,
    }
}
