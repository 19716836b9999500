/*
 * Eight party actions, valued 0 to 7, from create through request state.
 */
namespace lanlara.src.Network
{
    public enum PartyAction
    {
        Create = 0,
        Invite = 1,
        Accept = 2,
        Decline = 3,
        Leave = 4,
        Kick = 5,
        Disband = 6,
        RequestState = 7,
    }
}
