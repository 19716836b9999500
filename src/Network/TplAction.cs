/*
 * Seven template actions, valued 0 to 6, from start through request state.
 */
namespace lanlara.src.Network
{
    public enum TplAction
    {
        Start = 0,
        AddSpawn = 1,
        Clear = 2,
        Save = 3,
        Cancel = 4,
        Finish = 5,
        RequestState = 6,
    }
}
