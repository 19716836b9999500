/*
 * Eight admin actions, valued 0 to 7, from announcing an event to cancelling signup.
 */
namespace lanlara.src.Network
{
    public enum AdminAction
    {
        AnnounceEvent = 0,
        StopAll = 1,
        ScheduleOn = 2,
        ScheduleOff = 3,
        ScheduleInterval = 4,
        BotMatch = 5,
        OpenSignup = 6,
        CancelSignup = 7,
    }
}
