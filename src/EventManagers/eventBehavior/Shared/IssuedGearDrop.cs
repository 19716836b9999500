/*
 * Four ways to handle dropped issued gear, valued 0 to 3.
 */
namespace lanlara.src.EventManagers.eventBehavior.Shared
{
    public enum IssuedGearDrop
    {
        Allow = 0,
        Return = 1,
        Remove = 2,
        Cleanup = 3,
    }
}
