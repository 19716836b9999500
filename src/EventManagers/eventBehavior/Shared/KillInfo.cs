/*
 * Plain struct of public fields describing a kill: killer name and uid, both teams, team-kill and
 * has-killer flags.
 */
namespace lanlara.src.EventManagers.eventBehavior.Shared
{
    public struct KillInfo
    {
        public string KillerName;
        public string KillerUid;
        public int KillerTeam;
        public int VictimTeam;
        public bool TeamKill;
        public bool HasKiller;
    }
}
