/*
 * Six readiness results: Ready is 0, and five other outcomes are numbered 1 to 5.
 */
namespace lanlara.src.Network
{
    public enum EventReadiness
    {
        Ready = 0,
        NoPlaceWithTags = 1,
        AllBusy = 2,
        AllDisabled = 3,
        NoSpawns = 4,
        EventDisabled = 5,
    }
}
