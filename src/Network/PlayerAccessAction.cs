/*
 * Four access actions: granting or revoking spectate, and adding or removing blacklist entries.
 */
namespace lanlara.src.Network
{
    public enum PlayerAccessAction
    {
        GrantSpectate = 0,
        RevokeSpectate = 1,
        BlacklistAdd = 2,
        BlacklistRemove = 3,
    }
}
