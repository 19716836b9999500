/*
 * Three possible origins for a zone, valued 0 to 2.
 */
namespace lanlara.src.EventManagers.eventBehavior.Shared
{
    public enum ZoneOrigin
    {
        Configured = 0,
        BoundsCentre = 1,
        None = 2,
    }
}
