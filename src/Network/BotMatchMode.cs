/*
 * Three bot match modes, play, watch or unattended, valued 0 to 2.
 */
namespace lanlara.src.Network
{
    public enum BotMatchMode
    {
        Play = 0,
        Watch = 1,
        Unattended = 2,
    }
}
