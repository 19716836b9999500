/*
 * Two spectator roles, eliminated or observer, valued 0 and 1.
 */
namespace lanlara.src
{
    public enum SpectatorRole
    {
        Eliminated = 0,
        Observer = 1,
    }
}
