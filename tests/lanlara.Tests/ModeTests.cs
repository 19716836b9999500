/*
 * These tests run four game modes on a hosted server: parkour, spleef, capture the flag and murder
 * mystery. Play joins the given players, waits out the countdown and returns the one running
 * match. Each test then moves players by teleporting them, breaking or using blocks, or killing
 * them, and checks match.Result for the winners and the ranking. Block state is read back through
 * the server's BlockAccessor.
 */
using System.Linq;
using lanlara.src;
using lanlara.src.BlockEntities;
using lanlara.src.EventManagers;
using lanlara.src.EventManagers.eventBehavior;
using lanlara.src.EventManagers.eventBehavior.Shared;
using lanlara.src.EventPlacesManagers.Places;
using lanlara.src.Network;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Host;
using Xunit;
using Role = lanlara.src.EventManagers.eventBehavior.MurderMysteryEB.Role;

namespace LanlaraTests
{
    public class ModeTests
    {
        /// <summary>
        /// Runs half a second past the countdown so the start has surely happened. Single and the
        /// Running check fail the test if no match started or if more than one did.
        /// </summary>
        private static RunningEvent Play(GameHost host, string code, float countdown, params ClientApi[] players)
        {
            foreach (var p in players) p.Handler().Send(new JoinEventRequestMsg { EventCode = code });
            host.Tick();
            host.RunFor(countdown + 0.5f);
            var match = host.Mod().CANEventManager.RunningEventsSnapshot().Single();
            Assert.Equal(EventState.Running, match.EventState);
            return match;
        }

        private static string CodeAt(GameHost host, BlockPos p) => host.Server.World.BlockAccessor.GetBlock(p).Code.ToString();
        private static string Uid(ClientApi c) => c.Player.PlayerUID;

        [Fact]
        public void ParkourCountsCheckpointsOnlyInOrderAndTheFinishPlacesThePlayer()
        {
            using var host = Hosting.Start();
            var place = host.AddPlace("Course", new[] { "PARKOUR" }, 2);
            var ann = host.Join("Ann", admin: true);
            var bob = host.Join("Bob");
            // The numeric id of the checkpoint block, used to place it directly at each position.
            int block = host.Server.World.GetBlock(new AssetLocation("lanlara:parkourcheckpoint")).Id;
            var cps = new[] { new BlockPos(102, 0, 0), new BlockPos(104, 0, 0), new BlockPos(106, 0, 0) };
            // Teleports the player to the block above p and lets time run, by default 0.3 seconds,
            // so the match sees the player standing on the block.
            void StandOn(ClientApi c, BlockPos p, float seconds = 0.3f) { c.Player.Entity.TeleportTo(p.AddCopy(0, 1, 0)); host.RunFor(seconds); }
            // The admin sets each block from on top of it: indexes 1 and 2, then the finish line.
            for (int i = 0; i < 3; i++)
            {
                host.Server.World.BlockAccessor.SetBlock(block, cps[i]);
                StandOn(ann, cps[i], 0.05f);
                // The checkpoints are given indexes 1 to 3, and the third is marked as the finish.
                // The finish does not count as a checkpoint, which is why the message later reads
                // "2 of 2".
                ann.Handler().Send(new SetParkourCheckpointMsg { PlaceId = place.Id, Index = i + 1, IsFinish = i == 2 });
                host.Tick();
                Assert.True(ann.Handler().Last<PlaceOperationResultMsg>().Value.Success);
            }

            var match = Play(host, "Parkour", 5, ann, bob);
            // Stepping on the finish, then on checkpoint 2, before checkpoint 1 gives no
            // checkpoint message, because only the next checkpoint in order counts.
            StandOn(ann, cps[2]);
            StandOn(ann, cps[1]);
            Assert.DoesNotContain(ann.Player.Messages, m => m.StartsWith("Checkpoint"));
            StandOn(ann, cps[0]);
            StandOn(ann, cps[1]);
            Assert.Equal("Checkpoint 2 of 2.", ann.Player.Messages.Last());
            StandOn(ann, cps[2]);
            // Reaching the finish after both checkpoints takes Ann out of the active players,
            // since she has placed.
            Assert.False(match.IsActive(Uid(ann)));

            // Bob reaches only the first checkpoint and then leaves, which ends the match. Ann,
            // who finished, is the only winner and ranks first, and each rank holds one player.
            StandOn(bob, cps[0]);
            bob.Handler().Send(new LeaveEventRequestMsg { EventCode = "Parkour" });
            host.Tick();
            Assert.Equal(EventState.Finished, match.EventState);
            Assert.Equal(new[] { Uid(ann) }, match.Result.Winners);
            Assert.Equal(new[] { Uid(ann), Uid(bob) }, match.Result.Ranking.Select(r => r.Single()));
        }

        [Fact]
        public void SpleefBlocksMeltUnderfootTheFallenWaitInTheCageAndTheLastStandingWins()
        {
            using var host = Hosting.Start();
            // minPlayers is raised to 3 so the match takes all three players who join in Play.
            host.Mod().CANEventManager.FindEvent("Spleef").Json["minPlayers"] = 3;
            var place = host.AddPlace("Floor", new[] { "SPLEEF" }, 3);
            var spleef = place.GetOrCreateBehaviorData(BehaviorKeys.Spleef);
            // The platform is the block one below each spawn, stored in the place's spleef data as
            // a JSON array.
            spleef["Platform"] = new JArray(place.Spawns.Select(s => JsonPos.Write(s.AddCopy(0, -1, 0))));
            // An eliminated player is put one block above this position, at 100,21,20 (324).
            spleef["Cage"] = JsonPos.Write(new BlockPos(100, 20, 20));
            var under = new BlockPos(100, 0, 0);
            var (ann, bob, cid) = (host.Join("Ann"), host.Join("Bob"), host.Join("Cid"));

            var match = Play(host, "Spleef", 5, ann, bob, cid);
            // When the match starts, the platform block turns into a melt block, which starts
            // melting at once because a player stands on it.
            Assert.Equal("lanlara:spleefmelt", CodeAt(host, under));
            bool Melting() => host.Server.World.BlockAccessor.GetBlockEntity<BlockEntitySpleefMelt>(under).IsMelting;
            Assert.True(Melting());
            host.ReloadBlockEntities(); // a save and load mid-melt resumes it
            Assert.True(Melting());
            // After 1.5 seconds the melting block is gone and only air remains.
            host.RunFor(1.5f);
            Assert.Equal("game:air", CodeAt(host, under));

            // The stand-in has no gravity: they are put below.
            ann.Player.Entity.TeleportToDouble(100.5, -3, 0.5);
            // Falling below the platform eliminates Ann: she becomes an Eliminated spectator and
            // is moved into the cage.
            host.RunFor(0.2f);
            Assert.False(match.IsActive(Uid(ann)));
            Assert.Equal(SpectatorRole.Eliminated, match.Spectators[Uid(ann)]);
            Assert.Equal(new BlockPos(100, 21, 20), ann.Player.Entity.Pos.AsBlockPos);

            cid.Player.Entity.TeleportToDouble(120.5, 0, 0.5); // level with the lowest layer is out too
            host.RunFor(0.2f);
            // With two players out, Bob is the last one standing and wins. The ranking runs from
            // last out to first out: Bob, then Cid, then Ann.
            Assert.Equal(EventState.Finished, match.EventState);
            Assert.Equal(new[] { Uid(bob) }, match.Result.Winners);
            Assert.Equal(new[] { Uid(bob), Uid(cid), Uid(ann) }, match.Result.Ranking.Select(r => r.Single()));
        }

        [Fact]
        public void CtfCaptureScoresTheFlagWillNotBreakAndTheDeadRespawnAtTheTeamSpawn()
        {
            using var host = Hosting.Start();
            var place = host.AddPlace("Flags", new[] { "CTF" }, 2);
            // Team 1's post is at x 100 and team 2's at x 110. Each flag appears one block above
            // its post (345 and 346).
            var config = host.Mod().CANEventManager.PlaceConfig;
            config.SetCtfPost(place, new BlockPos(100, 0, 4), 1);
            config.SetCtfPost(place, new BlockPos(110, 0, 4), 2);
            var (first, second) = (host.Join("Ann"), host.Join("Bob"));
            var match = Play(host, "CaptureTheFlag", 10, first, second);
            // Team i's spawn and post are at x 100 + 10i.
            var (ann, bob) = match.TeamIndexOf(Uid(first)) == 0 ? (first, second) : (second, first);
            // The teams are assigned by the match, so the players are swapped when needed to make
            // ann the team-0 player.
            var annFlag = new BlockPos(100, 1, 4);
            var bobFlag = new BlockPos(110, 1, 4);
            Assert.Equal("lanlara:ctfflag", CodeAt(host, annFlag));

            // Breaking a flag during a match is refused: the block stays and the player is told
            // why.
            host.BreakBlock(bob.Player, annFlag);
            Assert.Equal("lanlara:ctfflag", CodeAt(host, annFlag));
            Assert.Equal("This flag belongs to a running match and cannot be broken.", bob.Player.Messages.Last());

            host.InteractBlock(bob.Player, bobFlag); // his own
            host.InteractBlock(bob.Player, annFlag);
            // Using his own flag leaves it in place, while using the enemy flag picks it up and
            // leaves air behind.
            Assert.Equal("lanlara:ctfflag", CodeAt(host, bobFlag));
            Assert.Equal("game:air", CodeAt(host, annFlag));
            host.Tick();
            // After a tick, Ann's carrier list shows Bob holding team 0's flag.
            var carriers = ann.Handler().Last<CtfCarriersMsg>().Value;
            Assert.Equal((Uid(bob), 0), (carriers.CarrierUids.Single(), carriers.FlagTeams.Single()));

            bob.Player.Entity.TeleportTo(new BlockPos(110, 1, 3));
            host.RunFor(0.2f);
            // Standing next to his own post with the enemy flag scores for Bob's team, giving
            // scores of 0 and 1, and team 0's flag returns to its post.
            Assert.Equal(new[] { 0, 1 }, ann.Handler().Last<ScoreboardUpdateMsg>().Value.TeamScores);
            Assert.Equal("lanlara:ctfflag", CodeAt(host, annFlag));

            // Killing the carrier sends the flag home; the dead respawn at the team spawn.
            ann.Player.Entity.TeleportTo(new BlockPos(105, 1, 0));
            // Ann picks up Bob's flag and is killed by Bob while carrying it. The flag goes
            // straight back to its post (371).
            host.InteractBlock(ann.Player, bobFlag);
            Assert.Equal("game:air", CodeAt(host, bobFlag));
            ann.Player.Kill(bob.Player.Entity);
            Assert.Equal("lanlara:ctfflag", CodeAt(host, bobFlag));
            host.Respawn(ann.Player);
            // The respawn puts Ann at her team's spawn, the first spawn, and she stays in the
            // match.
            Assert.Equal(place.Spawns[0], ann.Player.Entity.Pos.AsBlockPos);
            Assert.True(match.IsActive(Uid(ann)));

            // Bob is still at his post from 361, so each pickup is scored within 0.2 seconds.
            // After these two, for three captures in all, the match is over.
            for (int i = 0; i < 2; i++)
            {
                host.InteractBlock(bob.Player, annFlag);
                host.RunFor(0.2f);
            }
            Assert.Equal(EventState.Finished, match.EventState);
            Assert.Equal(new[] { Uid(bob) }, match.Result.Winners);
            // Once the match ends, both flag blocks are removed.
            Assert.Equal("game:air", CodeAt(host, annFlag));
            Assert.Equal("game:air", CodeAt(host, bobFlag));
        }

        [Fact]
        public void MurderMysteryRolesSayWhoMayAttackAndWhoFleesAndTheSheriffWinsForTheOthers()
        {
            using var host = Hosting.Start();
            host.AddPlace("Manor", new[] { "MURDERMYSTERY" }, 3);
            var players = new[] { host.Join("Ann"), host.Join("Bob"), host.Join("Cid") };
            var match = Play(host, "MurderMystery", 10, players);
            var mm = match.GetBehavior<MurderMysteryEB>();
            // Finds the one player holding the given role.
            ClientApi Having(Role role) => players.Single(p => mm.RoleOf(Uid(p)) == role);
            var (m, s, i) = (Having(Role.Murderer), Having(Role.Sheriff), Having(Role.Innocent));
            Assert.Contains("You are the murderer.", m.Player.Messages);

            // As the bots' link asks them.
            var roles = match.GetBehavior<IBotCombatRoles>();
            // These are the role checks the bots use to decide whom to attack and whom to run
            // from.
            bool May(ClientApi a, ClientApi t) => roles.MayAttack(Uid(a), Uid(t));
            bool Flees(ClientApi a, ClientApi t) => roles.ShouldFlee(Uid(a), Uid(t));
            // The murderer may attack anyone, the sheriff may attack only the murderer, and an
            // innocent may attack no one.
            Assert.True(May(m, i) && May(m, s) && May(s, m));
            Assert.False(May(s, i) || May(i, m) || May(i, s));
            // Only an innocent facing the murderer should flee. The sheriff does not flee the
            // murderer, and no one flees the sheriff.
            Assert.True(Flees(i, m));
            Assert.False(Flees(s, m) || Flees(i, s));

            // The murderer killing the innocent does not end the match while the sheriff is alive.
            i.Player.Kill(m.Player.Entity);
            host.Tick();
            Assert.Equal(EventState.Running, match.EventState);
            m.Player.Kill(s.Player.Entity);
            host.Tick();
            Assert.Equal(EventState.Finished, match.EventState);
            // The sheriff killing the murderer ends the match, and the win goes to the sheriff and
            // the innocent, dead or not. SetEquals ignores order.
            Assert.True(match.Result.Winners.SetEquals(new[] { Uid(s), Uid(i) }));
        }
    }
}
