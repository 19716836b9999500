using System;
using System.Linq;
using lanlara.src.EventManagers.eventBehavior.abstracts;
using lanlara.src.EventManagers.eventBehavior.Shared;
using lanlara.src.EventPlacesManagers.Places;
using lanlara.src.HarmonyPatches;
using lanlara.src.Network;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace lanlara.src.EventManagers.eventBehavior
{
    /// <summary>
    /// Capture the Flag: each team's flag stands on its post (the place's CaptureTheFlag posts,
    /// post i for team i) while the match runs. A player takes an enemy flag by right-clicking it
    /// and scores by carrying it to their own post while their own flag is home; killing the
    /// carrier sends the flag home. Deaths do not eliminate: players respawn at their team's
    /// spawn. The match ends at "scoreLimit" captures or at the time limit.
    /// </summary>
    public class CaptureTheFlagEB : TeamScoreEB, IProvidesRespawnPoint
    {
        private const string FlagBlock = "lanlara:ctfflag";
        /// <summary>How near (in blocks, each axis) to the own flag a carrier must come to score.</summary>
        private const int CaptureReach = 2;
        private readonly int scoreLimit;
        /// <summary>Per team: where its flag stands, what block was there before, who carries it.</summary>
        private BlockPos[] flagPos = Array.Empty<BlockPos>();
        private int[] blockBefore = Array.Empty<int>();
        private string[] carrier = Array.Empty<string>();

        public CaptureTheFlagEB(string name, JsonObject attributes, RunningEvent runningEvent = null)
            : base(name, attributes, runningEvent)
        {
            scoreLimit = attributes["scoreLimit"].AsInt(3);
        }

        private IBlockAccessor Blocks => runningEvent.sapi.World.BlockAccessor;

        public override void OnMatchStart()
        {
            base.OnMatchStart();
            int teams = runningEvent.ParticipantsByGroupsBefore.Count;
            var posts = runningEvent.Place.TryGetBehaviorData(BehaviorKeys.CaptureTheFlag, out var data) ? data["Posts"] as JArray : null;
            flagPos = new BlockPos[teams];
            blockBefore = new int[teams];
            carrier = new string[teams];
            for (int team = 0; team < teams; team++)
            {
                // The post is the floor block; the flag stands on it.
                if (posts == null || team >= posts.Count || !JsonPos.TryRead(posts[team], out var post)) continue;
                flagPos[team] = post.Up();
                blockBefore[team] = Blocks.GetBlock(flagPos[team]).Id;
                SetHome(team);
            }
            SendCarriers();
        }

        /// <summary>True for a position where this match's flags stand.</summary>
        public bool OwnsFlagAt(BlockPos pos) => flagPos.Any(p => p != null && p.Equals(pos));

        /// <summary>An active player takes the enemy flag standing at pos; false when it is no
        /// flag of this match, their own, or not home.</summary>
        public bool TryTakeFlagAt(IServerPlayer player, BlockPos pos)
        {
            int team = Array.FindIndex(flagPos, p => p != null && p.Equals(pos));
            if (team < 0 || carrier[team] != null || !runningEvent.IsActive(player.PlayerUID)) return false;
            if (runningEvent.TeamIndexOf(player.PlayerUID) == team) return false;
            carrier[team] = player.PlayerUID;
            Blocks.SetBlock(blockBefore[team], flagPos[team]);
            runningEvent.Log.Notification("{0} #{1}: {2} took the flag of team {3}", runningEvent.Event.Code, runningEvent.Id, player.PlayerName, team + 1);
            SendCarriers();
            return true;
        }

        /// <summary>A carrier at their own post, with their own flag home, scores.</summary>
        public override void OnTick(float dt)
        {
            for (int team = 0; team < carrier.Length; team++)
            {
                string uid = carrier[team];
                if (uid == null) continue;
                int own = runningEvent.TeamIndexOf(uid);
                var entity = runningEvent.sapi.World.PlayerByUid(uid)?.Entity;
                if (own < 0 || own >= flagPos.Length || flagPos[own] == null || carrier[own] != null || entity == null) continue;
                var at = entity.Pos.AsBlockPos;
                var home = flagPos[own];
                if (Math.Abs(at.X - home.X) > CaptureReach || Math.Abs(at.Y - home.Y) > CaptureReach || Math.Abs(at.Z - home.Z) > CaptureReach) continue;

                teamScores[own]++;
                runningEvent.Log.Notification("{0} #{1}: team {2} captured ({3})", runningEvent.Event.Code, runningEvent.Id, own + 1, ScoreLine());
                SetHome(team);
                SendCarriers();
                PushScoreboard();
                if (teamScores[own] >= scoreLimit)
                {
                    DeclareTeamWinner(own);
                    return;
                }
            }
        }

        public override void OnParticipantDeath(string uid, KillInfo info)
        {
            base.OnParticipantDeath(uid, info);
            DropFlags(uid);
        }

        public override void OnParticipantLeft(string uid)
        {
            DropFlags(uid);
            base.OnParticipantLeft(uid);
        }

        /// <summary>Respawn at the spawn the player was handed at the start.</summary>
        public bool TryGetRespawnPoint(string playerUid, out PlayerSpawnPos pos)
        {
            pos = null;
            var spawn = runningEvent.SpawnOf(playerUid);
            if (runningEvent.EventState != EventState.Running || !runningEvent.IsActive(playerUid) || spawn == null) return false;
            pos = new PlayerSpawnPos { x = spawn.X, y = spawn.Y, z = spawn.Z };
            return true;
        }

        /// <summary>The flags go and the blocks that stood there come back.</summary>
        public override void OnMatchEnd()
        {
            for (int team = 0; team < flagPos.Length; team++)
                if (flagPos[team] != null && carrier[team] == null) Blocks.SetBlock(blockBefore[team], flagPos[team]);
        }

        /// <summary>Flags carried by this player go back to their posts.</summary>
        private void DropFlags(string uid)
        {
            bool any = false;
            for (int team = 0; team < carrier.Length; team++)
            {
                if (carrier[team] != uid) continue;
                SetHome(team);
                any = true;
            }
            if (any) SendCarriers();
        }

        private void SetHome(int team)
        {
            carrier[team] = null;
            var block = runningEvent.sapi.World.GetBlock(new AssetLocation(FlagBlock));
            if (block != null) Blocks.SetBlock(block.Id, flagPos[team]);
        }

        private void SendCarriers()
        {
            var carried = Enumerable.Range(0, carrier.Length).Where(t => carrier[t] != null).ToArray();
            runningEvent.NetworkHandler?.SendToMatch(runningEvent, new CtfCarriersMsg
            {
                CarrierUids = carried.Select(t => carrier[t]).ToArray(),
                FlagTeams = carried
            });
        }
    }
}
