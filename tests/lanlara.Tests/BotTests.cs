/*
 * Exercises admin-started bot matches end to end. BotMatch starts a host with one two-spawn arena,
 * has an admin request a Dueling bot match and returns the single running event; each test then
 * ticks the host and checks bodies, freezing, damage and the finish. NextHit reads health through
 * Health and advances the host until it changes, so damage checks need a bot hit within its
 * 200-tick cap. The Play test has the admin fight one bot; the Watch test seats the admin as an
 * observer of two bots and checks that an untracked body is removed when entities reload after the
 * match.
 */
using System.Linq;
using lanlara.src;
using lanlara.src.Bots;
using lanlara.src.EventManagers;
using lanlara.src.Network;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Host;
using Xunit;

namespace LanlaraTests
{
    public class BotTests
    {
        /// <summary>
        /// Pit gets two spawns from the default X of 100, at (100,1,0) and (110,1,0). The single
        /// tick lets the server handle the admin action before the snapshot is read, and Single()
        /// fails if no match or more than one started.
        /// </summary>
        private static (GameHost Host, ClientApi Admin, RunningEvent Match) BotMatch(BotMatchMode mode, int bots)
        {
            var host = Hosting.Start();
            host.AddPlace("Pit", new[] { "ARENA" }, 2);
            var admin = host.Join("Ann", admin: true);
            admin.Handler().Send(new AdminActionMsg { Action = AdminAction.BotMatch, EventCode = "Dueling", IntValue = bots, BotMode = mode });
            host.Tick();
            return (host, admin, host.Mod().CANEventManager.RunningEventsSnapshot().Single());
        }

        /// <summary>
        /// Used for players and bot bodies alike, both of which carry the health behavior here.
        /// </summary>
        private static float Health(Entity entity) => entity.GetBehavior<EntityBehaviorHealth>().Health;

        /// <summary>Ticks until the entity's health changes; the damage taken.</summary>
        private static float NextHit(GameHost host, Entity entity)
        {
            // Exact float comparison, so any change ends the wait, healing included, and then the
            // result is negative.
            float before = Health(entity);
            // After 200 unchanged ticks the loop gives up and returns 0, so a missing hit fails
            // the caller's assertion instead of hanging.
            for (int i = 0; i < 200 && Health(entity) == before; i++) host.Tick();
            return before - Health(entity);
        }

        [Fact]
        public void APlayBotMatchSpawnsArmedBodiesThatFightOnlyTheirOpponents()
        {
            // In Play mode with one bot the admin fights on team 0 and the bot takes the other
            // side.
            var (host, admin, match) = BotMatch(BotMatchMode.Play, 1);
            using var _ = host;
            // Cat joins after the match formed, so she is not in its lineup.
            var cat = host.Join("Cat");
            // Right beside the bot's spawn, but not in the match.
            cat.Player.Entity.TeleportToDouble(111.5, 1, 2.5);

            Assert.True(match.SuppressRating);
            Assert.Equal(0, match.TeamIndexOf(admin.Player.PlayerUID));
            // Exactly one uid in the lineup passes IsBot, and its body is looked up through the
            // match's bot registry.
            string uid = match.ParticipantsBefore.Single(BotIdentity.IsBot);
            var body = (EntityAgent)match.Bots.EntityOf(uid);
            Assert.Equal("Astrolabe", body.GetName());
            Assert.Equal("game:knife-generic-copper", body.RightHandItemSlot.Itemstack.Collectible.Code.ToString());
            Assert.Equal(15, body.GetBehavior<EntityBehaviorHealth>().MaxHealth);
            // The body stands on Spawns[1], block (110,1,0); Cat's block (111,1,2) is next to it
            // and inside the bounds (98..120, 0..10, -5..5).
            Assert.Equal(match.Place.Spawns[1], body.Pos.AsBlockPos);

            // At 4.5 s the countdown still holds everyone, so the body has not left its spawn.
            host.RunFor(4.5f);
            Assert.True(match.MovementFrozen);
            Assert.Equal(match.Place.Spawns[1], body.Pos.AsBlockPos);

            // The knife (2.5 x 1.5) beats the tagged 2; a tagged 5 beats the knife.
            Assert.Equal(3.75f, NextHit(host, admin.Player.Entity), 3);
            // The first hit lands only once the countdown is over, so by now the match is Running.
            Assert.Equal(EventState.Running, match.EventState);
            // Raising the body's damage attribute to 5 puts it above the knife's 3.75, so the next
            // hit must deal exactly 5.
            body.WatchedAttributes.SetFloat(BotMatchLink.DamageAttribute, 5);
            Assert.Equal(5f, NextHit(host, admin.Player.Entity), 3);
            // Cat keeps her full 15 health and her block, so the bot neither hit nor moved a
            // non-participant beside it.
            Assert.Equal(15, Health(cat.Player.Entity));
            Assert.Equal(new BlockPos(111, 1, 2), cat.Player.Entity.Pos.AsBlockPos);

            // The body dies like a player: out of play, and the admin wins.
            body.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Player, CauseEntity = admin.Player.Entity }, 100);
            // One tick is enough for the body's death to end the match and remove it from the
            // world.
            host.Tick();
            Assert.Equal(EventState.Finished, match.EventState);
            Assert.Equal(new[] { admin.Player.PlayerUID }, match.Result.Winners);
            Assert.Empty(host.Data.Entities.Values.OfType<EntityArenaBot>());
        }

        [Fact]
        public void AWatchBotMatchSeatsTheAdminAndAnOrphanBodyGoesWhenItLoads()
        {
            // In Watch mode with two bots, both fighters are bots and the admin only watches.
            var (host, admin, match) = BotMatch(BotMatchMode.Watch, 2);
            using var _ = host;
            string adminUid = admin.Player.PlayerUID;
            Assert.False(match.IsParticipant(adminUid));
            Assert.Equal(SpectatorRole.Observer, match.Spectators[adminUid]);
            // The admin's client got a state update for this match in the LocationFound state, as
            // a fighter would.
            Assert.Equal((match.Id, EventState.LocationFound), (admin.Handler().Last<EventStateUpdateMsg>().Value.EventId, admin.Handler().Last<EventStateUpdateMsg>().Value.EventState));
            Assert.Equal(new BlockPos(109, 1, 0), admin.Player.Entity.Pos.AsBlockPos);
            var bots = match.ParticipantsBefore.ToList();
            Assert.Equal(2, bots.Count(BotIdentity.IsBot));

            // Six seconds clears the countdown, so the bots are fighting when entities reload.
            host.RunFor(6);
            // Bodies of a live match stay when they load.
            host.ReloadEntities();
            // Both bodies survive a reload while their match is live.
            Assert.Equal(2, host.Data.Entities.Values.OfType<EntityArenaBot>().Count());
            // Lost track of, as after a crash: nothing despawns them at the end.
            foreach (var uid in bots) match.Bots.Forget(uid);

            // Up to 600 ticks for the bots to settle the match between themselves.
            for (int i = 0; i < 600 && match.EventState != EventState.Finished; i++) host.Tick();
            Assert.Equal(EventState.Finished, match.EventState);
            Assert.True(BotIdentity.IsBot(match.Result.Winners.Single()));
            // The observer took no damage, is no longer seated and is back at (0,1,0).
            Assert.Equal(15, Health(admin.Player.Entity));
            Assert.False(match.Spectators.ContainsKey(adminUid));
            Assert.Equal(new BlockPos(0, 1, 0), admin.Player.Entity.Pos.AsBlockPos);

            // Only the winner's body is left, since Forget dropped both from the registry and the
            // finish had nothing to despawn; the losing body died in the fight.
            var orphan = host.Data.Entities.Values.OfType<EntityArenaBot>().Single();
            Assert.Equal(match.Result.Winners.Single(), BotMatchLink.UidOf(orphan));
            // A reload after the match ends removes the orphaned body.
            host.ReloadEntities();
            Assert.Empty(host.Data.Entities.Values.OfType<EntityArenaBot>());
        }
    }
}
