/*
 * Serves the admin panel's place editing: listing places, editing spawns and bounds, creating and
 * deleting places, setting per-mode sections, and handling templates, schematics and the Spleef
 * platform and cage. Most edits go through EditPlace, which refuses missing or occupied places,
 * saves a place that is still registered, and answers with a result plus a fresh place list.
 * Section edits instead call PlaceConfigService directly with the block under the admin's feet.
 * The block-restore store is shared between place deletion and the platform editor, so blocks
 * recorded by one can be released by the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lanlara.src.BlockEntities;
using lanlara.src.EventPlacesManagers.Places;
using lanlara.src.EventPlacesManagers.Templates;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace lanlara.src.Network
{
    /// <summary>The admin panel's Arenas, Templates and Schematics tabs: place list and edits, sections, templates, Spleef setup.</summary>
    public partial class ServerNetworkHandler
    {
        /// <summary>
        /// The same instance is handed to the platform editor and used by RemovePlace, so blocks
        /// recorded during platform editing are the ones released on deletion.
        /// </summary>
        private BlockRestore placeBlocks;
        private ArenaTemplates templates;
        private SpleefPlatformEditor platforms;

        /// <summary>
        /// The three fields are assigned before any handler that reads them is registered, and the
        /// platform editor is built on placeBlocks, so that line comes first.
        /// </summary>
        partial void RegisterPlaceHandlers()
        {
            placeBlocks = new BlockRestore(sapi);
            templates = manager.Templates;
            platforms = new SpleefPlatformEditor(sapi, placeBlocks);
            // Captured by the section handlers below.
            var config = manager.PlaceConfig;

            // the list and the place itself
            OnAdmin<RequestPlaceListMsg>((p, m) => SendPlaceList(p));
            OnAdmin<TeleportToPlaceMsg>(OnTeleportToPlace);
            // Going through EditPlace means an occupied place cannot be toggled, and the flipped
            // flag is saved.
            OnAdmin<TogglePlaceMsg>((p, m) => EditPlace(p, m.PlaceId, place =>
            {
                place.Enabled = !place.Enabled;
                return PlaceEditResult.Success($"'{place.Name}' {(place.Enabled ? "back in" : "out of")} rotation.");
            }));
            OnAdmin<AddSpawnPointMsg>((p, m) => EditPlace(p, m.PlaceId, place =>
            {
                // The spawn is the admin's own block position, not the floor block that the
                // sections use.
                place.Spawns.Add(p.Entity.Pos.AsBlockPos);
                return PlaceEditResult.Success($"Spawn {place.Spawns.Count} added to '{place.Name}'.");
            }));
            OnAdmin<MoveSpawnPointMsg>((p, m) => EditPlace(p, m.PlaceId, place =>
            {
                // Indices arrive zero-based but messages show them one-based. For example, index 2
                // reads as "spawn 3", and index 5 on a place with 5 spawns fails.
                if (m.Index < 0 || m.Index >= place.Spawns.Count) return PlaceEditResult.Fail($"'{place.Name}' has no spawn {m.Index + 1}.");
                place.Spawns[m.Index] = p.Entity.Pos.AsBlockPos;
                return PlaceEditResult.Success($"Spawn {m.Index + 1} of '{place.Name}' moved.");
            }));
            OnAdmin<RemoveSpawnPointMsg>((p, m) => EditPlace(p, m.PlaceId, place =>
            {
                if (m.SpawnIndex < 0 || m.SpawnIndex >= place.Spawns.Count) return PlaceEditResult.Fail($"'{place.Name}' has no spawn {m.SpawnIndex + 1}.");
                // Later spawns shift down by one, so the panel's indices change after this and the
                // list is pushed again.
                place.Spawns.RemoveAt(m.SpawnIndex);
                return PlaceEditResult.Success($"Spawn {m.SpawnIndex + 1} of '{place.Name}' removed.");
            }));
            OnAdmin<SetPlaceBoundsMsg>((p, m) => EditPlace(p, m.PlaceId, place =>
            {
                // Clearing drops both corners but leaves the spawns untouched.
                if (m.Clear)
                {
                    place.BoundsMin = place.BoundsMax = null;
                    return PlaceEditResult.Success($"Bounds of '{place.Name}' cleared.");
                }
                SetBounds(place, m.BoundsMinX, m.BoundsMinY, m.BoundsMinZ, m.BoundsMaxX, m.BoundsMaxY, m.BoundsMaxZ);
                // GenerateSpawns replaces all existing spawns with the two computed ones.
                if (m.GenerateSpawns) place.Spawns = SpawnsInside(place);
                return PlaceEditResult.Success($"Bounds of '{place.Name}' set to {place.BoundsMin} .. {place.BoundsMax}.");
            }));
            OnAdmin<CreatePlaceMsg>((p, m) =>
            {
                // A null type list becomes an empty one.
                var place = new EventPlace { Name = m.Name, Types = (m.Types ?? new string[0]).ToList() };
                // NoAutoSpawns only matters together with bounds; without UseBounds no bounds are
                // set at all.
                if (m.UseBounds)
                {
                    SetBounds(place, m.BoundsMinX, m.BoundsMinY, m.BoundsMinZ, m.BoundsMaxX, m.BoundsMaxY, m.BoundsMaxZ);
                    if (!m.NoAutoSpawns) place.Spawns = SpawnsInside(place);
                }
                // Creation skips EditPlace, so there is no occupied check and no explicit
                // SavePlace call here.
                manager.Places.Add(place);
                ReplyPlace(p, PlaceEditResult.Success($"Place #{place.Id} '{place.Name}' created."), place.Id);
            });
            // Both deletions pass through EditPlace, so an occupied place cannot be deleted; the
            // flag decides whether recorded blocks are put back.
            OnAdmin<DeletePlaceMsg>((p, m) => EditPlace(p, m.PlaceId, place => RemovePlace(place, false)));
            OnAdmin<RemovePlaceWithRestoreMsg>((p, m) => EditPlace(p, m.PlaceId, place => RemovePlace(place, true)));

            // sections, through PlaceConfigService, at the block under the sender's feet
            OnAdmin<SetCtfPostMsg>((p, m) => ReplyPlace(p, config.SetCtfPost(manager.Places.Find(m.PlaceId), Floor(p), m.Team), m.PlaceId));
            OnAdmin<ClearCtfPostsMsg>((p, m) => ReplyPlace(p, config.ClearCtfPosts(manager.Places.Find(m.PlaceId)), m.PlaceId));
            OnAdmin<SetHgZoneMsg>((p, m) => ReplyPlace(p, config.SetHungerGamesZone(manager.Places.Find(m.PlaceId), Floor(p), m.Radius), m.PlaceId));
            OnAdmin<AddHgLootMsg>((p, m) => ReplyPlace(p, config.AddHungerGamesLoot(manager.Places.Find(m.PlaceId), Floor(p), m.Tier), m.PlaceId));
            OnAdmin<ClearHgLootMsg>((p, m) => ReplyPlace(p, config.ClearHungerGamesLoot(manager.Places.Find(m.PlaceId)), m.PlaceId));
            // The removal and tier change address a loot spot by its index in the place's list.
            OnAdmin<RemoveHgLootMsg>((p, m) => ReplyPlace(p, config.RemoveHungerGamesLoot(manager.Places.Find(m.PlaceId), m.Index), m.PlaceId));
            OnAdmin<SetHgLootTierMsg>((p, m) => ReplyPlace(p, config.SetHungerGamesLootTier(manager.Places.Find(m.PlaceId), m.Index, m.Tier), m.PlaceId));
            // The listing handlers only describe; they change nothing and push no place list.
            OnAdmin<ListHgLootMsg>((p, m) => Describe(p, m.PlaceId, config.DescribeHungerGamesLoot));
            OnAdmin<AddMmPickupMsg>((p, m) => ReplyPlace(p, config.AddMurderMysteryPickup(manager.Places.Find(m.PlaceId), Floor(p)), m.PlaceId));
            OnAdmin<RemoveMmPickupMsg>((p, m) => ReplyPlace(p, config.RemoveMurderMysteryPickup(manager.Places.Find(m.PlaceId), m.Index), m.PlaceId));
            OnAdmin<ClearMmPickupsMsg>((p, m) => ReplyPlace(p, config.ClearMurderMysteryPickups(manager.Places.Find(m.PlaceId)), m.PlaceId));
            OnAdmin<ListMmPickupsMsg>((p, m) => Describe(p, m.PlaceId, config.DescribeMurderMysteryPickups));
            OnAdmin<SetKothHillMsg>((p, m) => ReplyPlace(p, config.SetKothHill(manager.Places.Find(m.PlaceId), Floor(p), m.Radius, m.Height), m.PlaceId));

            // templates and schematics
            OnAdmin<RequestTemplateListMsg>((p, m) => SendTemplateList(p));
            OnAdmin<PlaceTemplateMsg>((p, m) =>
            {
                // Templates are placed at the floor block. On failure the place may be null, and
                // the reply then carries id 0.
                var result = templates.Place(m.TemplateCode, Floor(p), out var place);
                ReplyPlace(p, result, place?.Id ?? 0);
            });
            OnAdmin<TplActionMsg>((p, m) =>
            {
                // Template actions use the admin's own position, not the floor. The session is
                // read after the action, so the state reflects what the action did.
                var result = templates.Act(p, m.Action, m.TemplateCode, p.Entity.Pos.AsBlockPos);
                templates.Sessions.TryGetValue(p.PlayerUID, out var session);
                ReplyPlace(p, result, session?.PlaceId ?? 0);
                // With no session, InSession is false, the offset arrays are null and the origin
                // is zero.
                Send(new TplSessionStateMsg
                {
                    InSession = session != null, TemplateCode = session?.TemplateCode, PlaceId = session?.PlaceId ?? 0,
                    OffsetsX = session?.Offsets.Select(o => o.X).ToArray(), OffsetsY = session?.Offsets.Select(o => o.Y).ToArray(),
                    OffsetsZ = session?.Offsets.Select(o => o.Z).ToArray(),
                    OriginX = session?.Origin.X ?? 0, OriginY = session?.Origin.Y ?? 0, OriginZ = session?.Origin.Z ?? 0
                }, p);
            });
            OnAdmin<RequestSchematicListMsg>((p, m) => SendSchematicList(p));
            OnAdmin<CreateTemplateFromSchematicMsg>((p, m) =>
            {
                // The reply carries no place id. Both lists are refreshed because a schematic's
                // HasTemplate flag depends on the template list.
                var result = templates.CreateFromSchematic(m.SchematicName, m.TemplateCode, m.PlaceTypes, m.OnDemand);
                Send(new PlaceOperationResultMsg { Success = result.Ok, Message = result.Message }, p);
                SendTemplateList(p);
                SendSchematicList(p);
            });

            // the Spleef platform and cage
            OnAdmin<PlatformEditStartMsg>((p, m) => PlatformEdit(p, m.PlaceId, platforms.Start));
            OnAdmin<PlatformFillShapeMsg>((p, m) => PlatformEdit(p, m.PlaceId, place =>
                platforms.FillShape(place, p.Entity.Pos.AsBlockPos, m.Circle, m.Radius, m.BlockCode)));
            OnAdmin<PlatformFloodFillMsg>((p, m) => PlatformEdit(p, m.PlaceId, place =>
                platforms.FloodFill(place, p.Entity.Pos.AsBlockPos, m.MaxRadius, m.BlockCode)));
            OnAdmin<PlatformEditStopMsg>((p, m) => PlatformEdit(p, m.PlaceId, place => platforms.Stop(place, m.Save)));
            OnAdmin<SetCagePosMsg>((p, m) => EditPlace(p, m.PlaceId, place =>
                platforms.SetCage(place, p.Entity.Pos.AsBlockPos, m.Width, m.Depth, m.Height, m.Block)));
            OnAdmin<ClearCagePosMsg>((p, m) => EditPlace(p, m.PlaceId, platforms.ClearCage));
        }

        /// <summary>
        /// The block directly below the player's feet, used as the anchor for sections and
        /// templates.
        /// </summary>
        private static BlockPos Floor(IServerPlayer player) => player.Entity.Pos.AsBlockPos.Down();

        /// <summary>Runs an edit on a free place, saves it if it is still registered, replies and pushes the list.</summary>
        private void EditPlace(IServerPlayer admin, long placeId, Func<EventPlace, PlaceEditResult> edit)
        {
            // Checks run in order: missing place, then occupied, and only then the edit runs.
            var place = manager.Places.Find(placeId);
            var result = place == null ? PlaceEditResult.Fail($"There is no place #{placeId}.")
                : place.Occupied ? PlaceEditResult.Fail(Lang.Get("lanlara:place-in-use"))
                : edit(place);
            // Only successful edits are saved. The membership check skips saving a place the edit
            // just removed; after RemovePlace it is no longer in EventPlaces.
            if (result.Ok && manager.Places.EventPlaces.Contains(place)) manager.Places.SavePlace(place);
            // The reply uses the requested id even when no place was found.
            ReplyPlace(admin, result, placeId);
        }

        private void ReplyPlace(IServerPlayer admin, PlaceEditResult result, long placeId)
        {
            Send(new PlaceOperationResultMsg { Success = result.Ok, Message = result.Message, PlaceId = placeId }, admin);
            SendPlaceList(admin);
        }

        /// <summary>
        /// The state is sent even when the edit failed, so the panel always shows the editor's real
        /// activity and staged block count.
        /// </summary>
        private void PlatformEdit(IServerPlayer admin, long placeId, Func<EventPlace, PlaceEditResult> edit)
        {
            EditPlace(admin, placeId, edit);
            Send(new PlatformEditStateMsg { PlaceId = placeId, Active = platforms.IsEditing(placeId), Count = platforms.StagedCount(placeId) }, admin);
        }

        /// <summary>
        /// A missing place gives Success false with a message, and describe is never called with
        /// null.
        /// </summary>
        private void Describe(IServerPlayer admin, long placeId, Func<EventPlace, string> describe)
        {
            var place = manager.Places.Find(placeId);
            Send(new PlaceOperationResultMsg { Success = place != null, Message = place == null ? $"There is no place #{placeId}." : describe(place), PlaceId = placeId }, admin);
        }

        private PlaceEditResult RemovePlace(EventPlace place, bool restore)
        {
            // Blocks are released, and restored when asked, before the place is dropped from the
            // manager.
            placeBlocks.Release(place.Id, restore);
            manager.Places.Remove(place);
            return PlaceEditResult.Success($"Place #{place.Id} '{place.Name}' deleted{(restore ? " and the world restored" : "")}.");
        }

        private void OnTeleportToPlace(IServerPlayer admin, TeleportToPlaceMsg msg)
        {
            var place = manager.Places.Find(msg.PlaceId);
            // The first spawn is preferred, else the centre of the bounds by integer division. For
            // example, bounds X 0..5 and Z -5..0 give X 2 and Z -2, because division truncates
            // toward zero.
            var target = place?.Spawns.FirstOrDefault() ?? (place?.HasBounds == true
                ? new BlockPos((place.BoundsMin.X + place.BoundsMax.X) / 2, (place.BoundsMin.Y + place.BoundsMax.Y) / 2, (place.BoundsMin.Z + place.BoundsMax.Z) / 2)
                : null);
            if (target != null) admin.Entity.TeleportTo(target);
            // A missing place lands here too, with the same no-spawn message; place.Name is only
            // read when a target exists.
            Send(new PlaceOperationResultMsg { Success = target != null, Message = target != null ? $"Teleported to '{place.Name}'." : "That place has no spawn or bounds to go to.", PlaceId = msg.PlaceId }, admin);
        }

        /// <summary>The GUI sends two marked corners in any order.</summary>
        private static void SetBounds(EventPlace place, int x1, int y1, int z1, int x2, int y2, int z2)
        {
            // For example, corners (10,5,3) and (2,8,7) give min (2,5,3) and max (10,8,7).
            place.BoundsMin = new BlockPos(Math.Min(x1, x2), Math.Min(y1, y2), Math.Min(z1, z2));
            place.BoundsMax = new BlockPos(Math.Max(x1, x2), Math.Max(y1, y2), Math.Max(z1, z2));
        }

        /// <summary>Two spawns on the bounds' lowest level, a quarter in from each end of the longer side.</summary>
        private static List<BlockPos> SpawnsInside(EventPlace place)
        {
            BlockPos min = place.BoundsMin, max = place.BoundsMax;
            int midX = (min.X + max.X) / 2, midZ = (min.Z + max.Z) / 2;
            // Ties go to the X axis. For example, X 0..20 and Z 0..10 give q = 5 and spawns (5,
            // minY, 5) and (15, minY, 5). A span under 4 gives q = 0, which puts the spawns on the
            // corners' edges.
            if (max.X - min.X >= max.Z - min.Z)
            {
                int q = (max.X - min.X) / 4;
                return new List<BlockPos> { new BlockPos(min.X + q, min.Y, midZ), new BlockPos(max.X - q, min.Y, midZ) };
            }
            int qz = (max.Z - min.Z) / 4;
            return new List<BlockPos> { new BlockPos(midX, min.Y, min.Z + qz), new BlockPos(midX, min.Y, max.Z - qz) };
        }

        private void SendPlaceList(IServerPlayer admin) =>
            Send(new PlaceListMsg { Places = manager.Places.EventPlaces.Select(ToEntry).ToArray() }, admin);

        private PlaceListEntryMsg ToEntry(EventPlace p)
        {
            var pickups = new List<BlockPos>();
            // An unreadable pickup spot becomes a zero position rather than being skipped, so the
            // arrays stay aligned with the stored list.
            if (p.TryGetBehaviorData(BehaviorKeys.MurderMystery, out var mm) && mm["PickupSpots"] is JArray spots)
                foreach (var spot in spots) pickups.Add(JsonPos.TryRead(spot, out var at) ? at : new BlockPos());
            return new PlaceListEntryMsg
            {
                Id = p.Id, Name = p.Name, Types = p.Types.ToArray(), SpawnCount = p.Spawns.Count, Occupied = p.Occupied, Enabled = p.Enabled,
                SpawnX = p.Spawns.Select(s => s.X).ToArray(), SpawnY = p.Spawns.Select(s => s.Y).ToArray(), SpawnZ = p.Spawns.Select(s => s.Z).ToArray(),
                HasBounds = p.HasBounds,
                BoundsMinX = p.BoundsMin?.X ?? 0, BoundsMinY = p.BoundsMin?.Y ?? 0, BoundsMinZ = p.BoundsMin?.Z ?? 0,
                BoundsMaxX = p.BoundsMax?.X ?? 0, BoundsMaxY = p.BoundsMax?.Y ?? 0, BoundsMaxZ = p.BoundsMax?.Z ?? 0,
                KothHill = KothHill(p), Description = p.Description,
                SchematicTemplateCode = p.SchematicTemplateCode, SchematicOnDemand = p.SchematicOnDemand,
                BehaviorSummary = Summary(p).ToArray(),
                // Kept index for index, as RemoveMmPickupMsg counts them.
                MmPickupX = pickups.Select(s => s.X).ToArray(), MmPickupY = pickups.Select(s => s.Y).ToArray(), MmPickupZ = pickups.Select(s => s.Z).ToArray()
            };
        }

        /// <summary>"x,y,z r=R h=H", or null without a hill.</summary>
        private static string KothHill(EventPlace p) =>
            p.TryGetBehaviorData(BehaviorKeys.KingOfTheHill, out var hill) && JsonPos.TryRead(hill, out var at)
                ? $"{at.X},{at.Y},{at.Z} r={hill.Value<float>("Radius")} h={hill.Value<float>("Height")}" : null;

        /// <summary>One line per section fact; a CTF post line without '@' is a problem the panel shows in red.</summary>
        private IEnumerable<string> Summary(EventPlace p)
        {
            // Every block in the bounds is visited to count checkpoint block entities, so the cost
            // grows with the bounds' volume each time the list is built.
            if (p.HasType("PARKOUR") && p.HasBounds)
            {
                int checkpoints = 0;
                sapi.World.BlockAccessor.WalkBlocks(p.BoundsMin, p.BoundsMax, (block, x, y, z) =>
                {
                    if (sapi.World.BlockAccessor.GetBlockEntity(new BlockPos(x, y, z)) is BlockEntityParkourCheckpoint) checkpoints++;
                });
                if (checkpoints > 0) yield return $"parkour checkpoints: {checkpoints}";
            }
            // Each stored post gets a line. An unreadable one reads "not set", without '@', which
            // the panel treats as a problem.
            if (p.TryGetBehaviorData(BehaviorKeys.CaptureTheFlag, out var ctf) && ctf["Posts"] is JArray posts)
                for (int i = 0; i < posts.Count; i++)
                    yield return JsonPos.TryRead(posts[i], out var at) ? $"ctf post {i + 1} @ {at.X},{at.Y},{at.Z}" : $"ctf post {i + 1}: not set";
            if (p.TryGetBehaviorData(BehaviorKeys.HungerGames, out var hg))
            {
                // The zone line appears only when its position reads. The loot count falls back to
                // 0 when LootSpots is missing or not an array.
                if (JsonPos.TryRead(hg, out var zone)) yield return $"hg zone @ {zone.X},{zone.Y},{zone.Z} r={hg.Value<float>("InitialRadius")}";
                yield return $"hg loot spots: {(hg["LootSpots"] as JArray)?.Count ?? 0}";
            }
            if (KothHill(p) is string koth) yield return "koth hill @ " + koth;
            if (p.TryGetBehaviorData(BehaviorKeys.Spleef, out var spleef))
            {
                // An empty platform array gives no line at all.
                if (spleef["Platform"] is JArray platform && platform.Count > 0) yield return $"spleef platform: {platform.Count} blocks";
                if (spleef["Cage"] is JObject cage && JsonPos.TryRead(cage, out var c))
                    yield return $"spleef cage {cage["Width"]}x{cage["Depth"]}x{cage["Height"]} @ {c.X},{c.Y},{c.Z}";
            }
        }

        private void SendTemplateList(IServerPlayer admin) => Send(new TemplateListMsg
        {
            Templates = templates.Templates().Select(t => new TemplateListEntryMsg
            {
                Code = t.Code, Description = t.Description, PlaceTypes = string.Join(", ", t.PlaceTypes), OnDemand = t.OnDemand
            }).ToArray()
        }, admin);

        private void SendSchematicList(IServerPlayer admin)
        {
            // Each template's schematic is collected so schematics already used can be flagged,
            // matched case-insensitively.
            var used = templates.Templates().Select(t => t.Schematic).ToList();
            Send(new SchematicListMsg
            {
                Schematics = templates.SchematicNames().Select(name =>
                {
                    // A schematic that fails to load is listed with size 0,0,0 rather than
                    // dropped.
                    var size = templates.LoadSchematic(name)?.Size ?? new BlockPos();
                    return new SchematicListEntryMsg
                    {
                        Name = name, SizeX = size.X, SizeY = size.Y, SizeZ = size.Z,
                        HasTemplate = used.Contains(name, StringComparer.OrdinalIgnoreCase)
                    };
                }).ToArray()
            }, admin);
        }
    }
}
