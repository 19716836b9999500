/*
 * Contract reporting a maximum and a minimum player count as integers.
 */
namespace lanlara.src.EventManagers.eventBehavior.abstracts
{
    public interface IPartyCapacityProvider
    {
        int GetMaxPlayers();

        int GetMinPlayers();
    }
}
