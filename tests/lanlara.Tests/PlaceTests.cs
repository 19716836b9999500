/*
 * These tests cover an admin building and editing places through the place, template and platform
 * messages. The admin sends requests, the server handles them in the next tick, and the test reads
 * back the single listed place from the newest PlaceListMsg and the outcome from the newest
 * PlaceOperationResultMsg. Positions come from where the admin stands: the block below the admin's
 * position is the one used. Blocks are read back through the server's BlockAccessor to check what
 * was placed, and what was put back after a cancel or a delete with restore.
 */
using System.Linq;
using lanlara.src.Network;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Host;
using Xunit;

namespace LanlaraTests
{
    public class PlaceTests
    {
        /// <summary>
        /// Single assumes the test has exactly one place listed.
        /// </summary>
        private static PlaceListEntryMsg Entry(ClientApi admin) => admin.Handler().Last<PlaceListMsg>().Value.Places.Single();

        private static PlaceOperationResultMsg Result(ClientApi admin) => admin.Handler().Last<PlaceOperationResultMsg>().Value;

        private static string BlockAt(GameHost host, int x, int y, int z) => host.Server.World.BlockAccessor.GetBlock(new BlockPos(x, y, z)).Code.ToString();

        private static void Stand(ClientApi player, double x, double y, double z) => player.Player.Entity.TeleportToDouble(x, y, z);

        [Fact]
        public void APlaceIsCreatedBoundedGivenSpawnsAndListed()
        {
            using var host = Hosting.Start();
            var ann = host.Join("Ann", admin: true);
            var bob = host.Join("Bob");
            var net = ann.Handler();
            // Bob is not an admin: his create gets no result reply (451), and only Ring is listed.
            bob.Handler().Send(new CreatePlaceMsg { Name = "Sneaky", Types = new[] { "ARENA" } });
            // NoAutoSpawns leaves the place with no spawns, so the only spawns are the two
            // generated from the bounds.
            net.Send(new CreatePlaceMsg { Name = "Ring", Types = new[] { "ARENA" }, NoAutoSpawns = true });
            host.Tick();
            long id = Result(ann).PlaceId;
            Assert.True(Result(ann).Success);
            Assert.Null(bob.Handler().Last<PlaceOperationResultMsg>().Value);
            Assert.Equal("Ring", Entry(ann).Name);

            // Two marked corners in any order; spawns generated inside.
            net.Send(new SetPlaceBoundsMsg { PlaceId = id, BoundsMinX = 20, BoundsMinY = 1, BoundsMinZ = 4, BoundsMaxX = 0, BoundsMaxY = 5, BoundsMaxZ = -4, GenerateSpawns = true });
            // The corners are sent with min and max swapped on x and z; the stored bounds are put
            // in order as 0,1,-4 to 20,5,4. On a 20-wide box the two generated spawns land at x 5
            // and 15, on the floor at y 1 and at z 0.
            host.Tick();
            var ring = Entry(ann);
            Assert.Equal((0, 1, -4, 20, 5, 4), (ring.BoundsMinX, ring.BoundsMinY, ring.BoundsMinZ, ring.BoundsMaxX, ring.BoundsMaxY, ring.BoundsMaxZ));
            Assert.Equal(new[] { 5, 15 }, ring.SpawnX);
            Assert.Equal(new[] { 1, 1 }, ring.SpawnY);

            // The three requests are handled in send order. The spawn added at Ann's feet is (10,
            // 3); removing index 0 then drops the x 5 spawn, leaving 15 then 10; the toggle
            // disables the place.
            Stand(ann, 10.5, 2, 3.5);
            net.Send(new AddSpawnPointMsg { PlaceId = id });
            net.Send(new RemoveSpawnPointMsg { PlaceId = id, SpawnIndex = 0 });
            net.Send(new TogglePlaceMsg { PlaceId = id });
            host.Tick();
            ring = Entry(ann);
            Assert.Equal(new[] { 15, 10 }, ring.SpawnX);
            Assert.Equal(new[] { 0, 3 }, ring.SpawnZ);
            Assert.False(ring.Enabled);

            net.Send(new TeleportToPlaceMsg { PlaceId = id });
            host.Tick();
            // Teleporting still works on a disabled place and lands on the first spawn, 15,1,0.
            Assert.Equal(new BlockPos(15, 1, 0), ann.Player.Entity.Pos.AsBlockPos);
        }

        [Fact]
        public void SectionsAreSetAtTheFeetAndRefusedWhileThePlaceIsOccupied()
        {
            using var host = Hosting.Start();
            var place = host.AddPlace("Flags", new[] { "CTF", "KOTH" }, 2);
            var ann = host.Join("Ann", admin: true);
            var net = ann.Handler();
            // Standing at y 3 records the feet block at 104,2,1, which every section below uses.
            Stand(ann, 104.5, 3, 1.5);
            net.Send(new SetCtfPostMsg { PlaceId = place.Id, Team = 2 });
            net.Send(new SetKothHillMsg { PlaceId = place.Id, Radius = 3 });
            net.Send(new AddMmPickupMsg { PlaceId = place.Id });
            net.Send(new ListMmPickupsMsg { PlaceId = place.Id });
            host.Tick();
            // The newest result is the pickup list reply, so its message shows pickup #0 at the
            // feet position.
            Assert.Contains("#0  (104, 2, 1)", Result(ann).Message);
            var entry = Entry(ann);
            // The summary shows post 1 as not set. The hill has the radius sent and a height of 5,
            // a value the request did not supply.
            Assert.Equal(new[] { "ctf post 1: not set", "ctf post 2 @ 104,2,1", "koth hill @ 104,2,1 r=3 h=5" }, entry.BehaviorSummary);
            Assert.Equal("104,2,1 r=3 h=5", entry.KothHill);
            Assert.Equal(new[] { 2 }, entry.MmPickupY);

            // Occupied is set directly, and every edit after it is refused with the place-in-use
            // text.
            place.Occupied = true;
            net.Send(new SetCtfPostMsg { PlaceId = place.Id, Team = 1 });
            host.Tick();
            Assert.False(Result(ann).Success);
            Assert.Equal(Lang.Get("lanlara:place-in-use"), Result(ann).Message);
            net.Send(new AddSpawnPointMsg { PlaceId = place.Id });
            host.Tick();
            Assert.False(Result(ann).Success);
            // The refused spawn add leaves the two spawns the place was created with.
            Assert.Equal(2, Entry(ann).SpawnCount);
        }

        [Fact]
        public void ATemplateIsPlacedRemovedWithRestoreAndItsSessionSaved()
        {
            using var host = Hosting.Start();
            var ann = host.Join("Ann", admin: true);
            var net = ann.Handler();
            // Granite is placed inside the area the template will cover, so the restore can be
            // checked later.
            host.Server.World.BlockAccessor.SetBlock(host.Server.World.GetBlock(new AssetLocation("game:rock-granite")).BlockId, new BlockPos(52, 0, 2));
            Stand(ann, 50.5, 1, 0.5);
            // The template is placed with its origin at Ann's feet, 50,0,0. The same schematic is
            // also turned into a second template for spleef.
            net.Send(new PlaceTemplateMsg { TemplateCode = "duelpit" });
            net.Send(new CreateTemplateFromSchematicMsg { SchematicName = "duelpit", TemplateCode = "snowpit", PlaceTypes = new[] { "SPLEEF" } });
            host.Tick();
            Assert.Equal(new[] { "duelpit", "snowpit" }, net.Last<TemplateListMsg>().Value.Templates.Select(t => t.Code));
            var schematic = net.Last<SchematicListMsg>().Value.Schematics.Single();
            Assert.True(schematic.HasTemplate);
            Assert.Equal((5, 3, 5), (schematic.SizeX, schematic.SizeY, schematic.SizeZ));
            var placed = Entry(ann);
            Assert.Equal("duelpit", placed.SchematicTemplateCode);
            // The bounds are the origin plus the 5x3x5 size minus one: x 50 to 54 and y 0 to 2.
            Assert.Equal((50, 0, 54, 2), (placed.BoundsMinX, placed.BoundsMinY, placed.BoundsMaxX, placed.BoundsMaxY));
            Assert.Equal(new[] { 51, 53 }, placed.SpawnX);
            // The template's planks replace the granite.
            Assert.Equal("game:planks-oak", BlockAt(host, 52, 0, 2));

            net.Send(new RemovePlaceWithRestoreMsg { PlaceId = placed.Id });
            host.Tick();
            // Deleting with restore removes the place and puts back the granite, and the air at
            // the origin.
            Assert.Null(net.Last<PlaceListMsg>().Value.Places);
            Assert.Equal("game:rock-granite", BlockAt(host, 52, 0, 2));
            Assert.Equal("game:air", BlockAt(host, 50, 0, 0));

            // A session: its spawn offsets are saved into the template; cancelling restores the world.
            net.Send(new TplActionMsg { Action = TplAction.Start, TemplateCode = "duelpit" });
            // Starting a session pastes duelpit again at origin 50,0,0, the one reported at 543.
            host.Tick();
            // Ann stands at offset (2, 4) from the origin, which becomes the third spawn offset
            // after the template's own (1, 2) and (3, 2).
            Stand(ann, 52.5, 1, 4.5);
            net.Send(new TplActionMsg { Action = TplAction.AddSpawn });
            net.Send(new TplActionMsg { Action = TplAction.Save });
            host.Tick();
            var state = net.Last<TplSessionStateMsg>().Value;
            Assert.True(state.InSession);
            Assert.Equal((50, 0, 0), (state.OriginX, state.OriginY, state.OriginZ));
            Assert.Equal(new[] { 1, 3, 2 }, state.OffsetsX);
            Assert.Equal(new[] { 2, 2, 4 }, state.OffsetsZ);
            net.Send(new TplActionMsg { Action = TplAction.Cancel });
            host.Tick();
            Assert.False(net.Last<TplSessionStateMsg>().Value.InSession);
            // Cancelling leaves no place behind and restores the granite, but the offsets saved
            // before the cancel stay in the template.
            Assert.Null(net.Last<PlaceListMsg>().Value.Places);
            Assert.Equal("game:rock-granite", BlockAt(host, 52, 0, 2));

            net.Send(new PlaceTemplateMsg { TemplateCode = "duelpit" });
            host.Tick();
            // Placed again from Ann's spot at x 52, the spawns sit at 52 plus the saved offsets 1,
            // 3 and 2.
            Assert.Equal(new[] { 53, 55, 54 }, Entry(ann).SpawnX);
        }

        [Fact]
        public void AnOnDemandTemplatePlaceHasItsBlocksOnlyWhileAMatchHoldsIt()
        {
            using var host = Hosting.Start();
            var (ann, bob) = (host.Join("Ann", admin: true), host.Join("Bob"));
            Stand(ann, 50.5, 1, 0.5);
            // OnDemand marks the template so its blocks are placed only while a match uses the
            // place.
            ann.Handler().Send(new CreateTemplateFromSchematicMsg { SchematicName = "duelpit", TemplateCode = "pop", PlaceTypes = new[] { "ARENA" }, OnDemand = true });
            ann.Handler().Send(new PlaceTemplateMsg { TemplateCode = "pop" });
            host.Tick();
            // Two spawns are added directly so the place can take the two joining players.
            host.Mod().CANEventManager.Places.EventPlaces.Single().Spawns.AddRange(new[] { new BlockPos(51, 1, 2), new BlockPos(53, 1, 2) });
            Assert.Equal("game:air", BlockAt(host, 52, 0, 2));
            foreach (var c in new[] { ann, bob }) c.Handler().Send(new JoinEventRequestMsg { EventCode = "Dueling" });
            host.Tick();
            // Once the duel holds the place, the planks are present; finishing the match without
            // recording it removes them again.
            Assert.Equal("game:planks-oak", BlockAt(host, 52, 0, 2));
            host.Mod().CANEventManager.RunningEventsSnapshot().Single().Finish("stopped", record: false);
            Assert.Equal("game:air", BlockAt(host, 52, 0, 2));
        }

        [Fact]
        public void APlatformIsFilledAndSavedACancelPutsTheWorldBackAndTheCageComesAndGoes()
        {
            using var host = Hosting.Start();
            var place = host.AddPlace("Snow", new[] { "SPLEEF" }, 2);
            var ann = host.Join("Ann", admin: true);
            var net = ann.Handler();
            // Ann's feet are at 105,2,0, the center of the radius-1 fill, which covers a 3x3
            // square of 9 blocks from 104,2,-1 to 106,2,1.
            Stand(ann, 105.5, 3, 0.5);
            net.Send(new PlatformEditStartMsg { PlaceId = place.Id });
            net.Send(new PlatformFillShapeMsg { PlaceId = place.Id, Radius = 1, BlockCode = "game:snowblock" });
            host.Tick();
            Assert.True(net.Last<PlatformEditStateMsg>().Value.Active);
            Assert.Equal(9, net.Last<PlatformEditStateMsg>().Value.Count);
            Assert.Equal("game:snowblock", BlockAt(host, 104, 2, -1));
            net.Send(new PlatformEditStopMsg { PlaceId = place.Id, Save = true });
            host.Tick();
            Assert.False(net.Last<PlatformEditStateMsg>().Value.Active);
            Assert.Contains("spleef platform: 9 blocks", Entry(ann).BehaviorSummary);
            // Each saved platform entry keeps its block code; entry 8 is the last of the nine.
            Assert.Equal("game:snowblock", (string)place.Behaviors["Spleef"]["Platform"][8]["Block"]);

            // Flood fill: the air under the admin, stopped by a rock and the radius; then cancelled.
            host.Server.World.BlockAccessor.SetBlock(host.Server.World.GetBlock(new AssetLocation("game:rock-granite")).BlockId, new BlockPos(112, 2, 1));
            // The flood fill starts at 112,2,0, under Ann. The count of 11 matches the 13 blocks
            // within two of the start on that layer, less the granite at 112,2,1 and less 112,2,2,
            // which is within range only through the granite.
            Stand(ann, 112.5, 3, 0.5);
            net.Send(new PlatformEditStartMsg { PlaceId = place.Id });
            net.Send(new PlatformFloodFillMsg { PlaceId = place.Id, MaxRadius = 2, BlockCode = "game:snowblock" });
            host.Tick();
            Assert.Equal(11, net.Last<PlatformEditStateMsg>().Value.Count);
            Assert.Equal("game:air", BlockAt(host, 112, 2, 2));
            // Stopping without saving puts the world back: the start is air again, the granite
            // stays, and the saved platform still has 9 blocks.
            net.Send(new PlatformEditStopMsg { PlaceId = place.Id, Save = false });
            host.Tick();
            Assert.Equal("game:air", BlockAt(host, 112, 2, 0));
            Assert.Equal("game:rock-granite", BlockAt(host, 112, 2, 1));
            Assert.Contains("spleef platform: 9 blocks", Entry(ann).BehaviorSummary);

            Stand(ann, 105.5, 8, 0.5);
            // With the feet at 105,7,0, a 3x3x4 glass cage spans 104..106 by 7..10 by -1..1, and
            // its inside stays air.
            net.Send(new SetCagePosMsg { PlaceId = place.Id, Width = 3, Depth = 3, Height = 4 });
            host.Tick();
            Assert.Equal("game:glass-plain", BlockAt(host, 104, 7, -1));
            Assert.Equal("game:glass-plain", BlockAt(host, 106, 10, 1));
            Assert.Equal("game:air", BlockAt(host, 105, 8, 0));
            Assert.Contains("spleef cage 3x3x4 @ 105,7,0", Entry(ann).BehaviorSummary);
            // Clearing the cage removes its glass and its summary line.
            net.Send(new ClearCagePosMsg { PlaceId = place.Id });
            host.Tick();
            Assert.Equal("game:air", BlockAt(host, 104, 7, -1));
            Assert.DoesNotContain(Entry(ann).BehaviorSummary, l => l.StartsWith("spleef cage"));

            // A second saved edit over the platform; deleting with restore puts back what the first edit replaced.
            Stand(ann, 105.5, 3, 0.5);
            // The four requests are handled in order in one tick. Radius 0 replaces only the
            // center block with granite; the save and the delete with restore follow.
            net.Send(new PlatformEditStartMsg { PlaceId = place.Id });
            net.Send(new PlatformFillShapeMsg { PlaceId = place.Id, Radius = 0, BlockCode = "game:rock-granite" });
            net.Send(new PlatformEditStopMsg { PlaceId = place.Id, Save = true });
            net.Send(new RemovePlaceWithRestoreMsg { PlaceId = place.Id });
            host.Tick();
            // Both the center and a corner go back to air, which is what stood there before the
            // first saved edit, not the snow left by that edit.
            Assert.Equal("game:air", BlockAt(host, 105, 2, 0));
            Assert.Equal("game:air", BlockAt(host, 104, 2, -1));
        }
    }
}
