/*
 * Lists five event states, each pinned to an explicit integer from 0 to 4.
 */
namespace lanlara.src.EventManagers
{
    public enum EventState
    {
        SearchingForLocation = 0,
        LocationFound = 1,
        Running = 2,
        Finished = 3,
        AwaitingReady = 4,
    }
}
