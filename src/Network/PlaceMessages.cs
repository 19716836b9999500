using ProtoBuf;

namespace lanlara.src.Network;

/// <summary>Client asks the server for the registry listing.</summary>
[ProtoContract]
public class RequestPlaceListMsg
{
}

/// <summary>Server reply to <see cref="RequestPlaceListMsg"/>.</summary>
[ProtoContract]
public class PlaceListMsg
{
    /// <summary>
    /// One entry per place in the registry.
    /// </summary>
    [ProtoMember(1)] public PlaceListEntryMsg[] Places;
}

/// <summary>One registry entry as shown in the in-game manager. Spawn lists are parallel arrays.</summary>
[ProtoContract]
public class PlaceListEntryMsg
{
    [ProtoMember(1)] public long Id;
    [ProtoMember(2)] public string Name;
    [ProtoMember(3)] public string[] Types;
    [ProtoMember(4)] public int SpawnCount;
    [ProtoMember(5)] public bool Occupied;
    [ProtoMember(6)] public bool Enabled;
    /// <summary>
    /// SpawnX, SpawnY and SpawnZ are parallel: spawn i is (SpawnX[i], SpawnY[i], SpawnZ[i]), and
    /// all three share the length SpawnCount.
    /// </summary>
    [ProtoMember(7)] public int[] SpawnX;
    [ProtoMember(8)] public int[] SpawnY;
    [ProtoMember(9)] public int[] SpawnZ;
    /// <summary>
    /// The six Bounds fields have meaning only when HasBounds is true.
    /// </summary>
    [ProtoMember(10)] public bool HasBounds;
    [ProtoMember(11)] public int BoundsMinX;
    [ProtoMember(12)] public int BoundsMinY;
    [ProtoMember(13)] public int BoundsMinZ;
    [ProtoMember(14)] public int BoundsMaxX;
    [ProtoMember(15)] public int BoundsMaxY;
    [ProtoMember(16)] public int BoundsMaxZ;
    /// <summary>
    /// Stored as a string rather than as coordinates; the client shows it as it comes.
    /// </summary>
    [ProtoMember(17)] public string KothHill;
    [ProtoMember(18)] public string Description;

    /// <summary>Code of the schematic template bound to this place.</summary>
    [ProtoMember(19)] public string SchematicTemplateCode;

    /// <summary>
    /// Flag shown next to SchematicTemplateCode in the manager.
    /// </summary>
    [ProtoMember(20)] public bool SchematicOnDemand;

    /// <summary>One line per behavior on this place, for read-only display in the manager.</summary>
    [ProtoMember(21)] public string[] BehaviorSummary;

    /// <summary>MurderMystery pickup tile coordinates (parallel arrays).</summary>
    [ProtoMember(22)] public int[] MmPickupX;
    /// <summary>
    /// Same index pairing as MmPickupX; RemoveMmPickupMsg.Index refers to this ordering.
    /// </summary>
    [ProtoMember(23)] public int[] MmPickupY;
    [ProtoMember(24)] public int[] MmPickupZ;
}

/// <summary> Client asks the server to flip the Enabled flag on a single place. </summary>
[ProtoContract]
public class TogglePlaceMsg
{
    /// <summary>
    /// Id from PlaceListEntryMsg.Id; PlaceId means the same in every message below.
    /// </summary>
    [ProtoMember(1)] public long PlaceId;
}

/// <summary> Client asks the server to set the spectator cage of a place.
/// Width/Depth/Height define the room dimensions in blocks.</summary>
[ProtoContract]
public class SetCagePosMsg
{
    /// <summary>
    /// The cage is a room sized Width by Depth by Height blocks.
    /// </summary>
    [ProtoMember(1)] public long PlaceId;
    [ProtoMember(2)] public int Width;
    [ProtoMember(3)] public int Depth;
    [ProtoMember(4)] public int Height;
    /// <summary> Optional block code for the cage. </summary>
    [ProtoMember(5)] public string Block;
}

/// <summary> Client asks the server to remove the spectator cage from a place. </summary>
[ProtoContract]
public class ClearCagePosMsg
{
    [ProtoMember(1)] public long PlaceId;
}

/// <summary> Client asks the server to start platform editing for this place.</summary>
[ProtoContract]
public class PlatformEditStartMsg
{
    [ProtoMember(1)] public long PlaceId;
}

/// <summary> Client ends platform editing for this place.</summary>
[ProtoContract]
public class PlatformEditStopMsg
{
    /// <summary>
    /// Closes the session begun by PlatformEditStartMsg for the same PlaceId.
    /// </summary>
    [ProtoMember(1)] public long PlaceId;
    /// <summary> True keeps the edits; false discards them. </summary>
    [ProtoMember(2)] public bool Save;
}

/// <summary> Fill a rectangle or circle of the given radius with a block on the place's platform.</summary>
[ProtoContract]
public class PlatformFillShapeMsg
{
    /// <summary>
    /// Shape and size of the fill are set by Circle and Radius.
    /// </summary>
    [ProtoMember(1)] public long PlaceId;
    [ProtoMember(2)] public bool Circle;
    [ProtoMember(3)] public int Radius;
    [ProtoMember(4)] public string BlockCode;
}

/// <summary>
/// Flood fill on the place's platform with BlockCode, limited to MaxRadius.
/// </summary>
[ProtoContract]
public class PlatformFloodFillMsg
{
    [ProtoMember(1)] public long PlaceId;
    [ProtoMember(2)] public int MaxRadius;
    [ProtoMember(3)] public string BlockCode;
}

/// <summary> Server state update telling a client whether platform editing is active and how many blocks are staged.</summary>
[ProtoContract]
public class PlatformEditStateMsg
{
    /// <summary>
    /// Count is the number of staged, unsaved blocks; it is meaningful while Active is true.
    /// </summary>
    [ProtoMember(1)] public long PlaceId;
    [ProtoMember(2)] public bool Active;
    [ProtoMember(3)] public int Count;
}

/// <summary>
/// Client asks the server to create a new place with these types.
/// </summary>
[ProtoContract]
public class CreatePlaceMsg
{
    [ProtoMember(1)] public string Name;
    [ProtoMember(2)] public string[] Types;
    /// <summary>
    /// The Bounds fields are read only when UseBounds is true.
    /// </summary>
    [ProtoMember(3)] public bool UseBounds;
    [ProtoMember(4)] public int BoundsMinX;
    [ProtoMember(5)] public int BoundsMinY;
    [ProtoMember(6)] public int BoundsMinZ;
    [ProtoMember(7)] public int BoundsMaxX;
    [ProtoMember(8)] public int BoundsMaxY;
    [ProtoMember(9)] public int BoundsMaxZ;
    [ProtoMember(10)] public bool NoAutoSpawns;
}

/// <summary>
/// Client asks the server to replace the bounds on an existing place. When <see cref="Clear"/> is true,
/// the server discards the bounds.
/// </summary>
[ProtoContract]
public class SetPlaceBoundsMsg
{
    /// <summary>
    /// The bounds below are used only when Clear is false.
    /// </summary>
    [ProtoMember(1)] public long PlaceId;
    [ProtoMember(2)] public int BoundsMinX;
    [ProtoMember(3)] public int BoundsMinY;
    [ProtoMember(4)] public int BoundsMinZ;
    [ProtoMember(5)] public int BoundsMaxX;
    [ProtoMember(6)] public int BoundsMaxY;
    [ProtoMember(7)] public int BoundsMaxZ;
    /// <summary>
    /// Requests spawn generation inside the new bounds.
    /// </summary>
    [ProtoMember(8)] public bool GenerateSpawns;
    [ProtoMember(9)] public bool Clear;
}

/// <summary>
/// Add a spawn point to the place.
/// </summary>
[ProtoContract]
public class AddSpawnPointMsg
{
    /// <summary>
    /// The server picks the position; the message carries only the place.
    /// </summary>
    [ProtoMember(1)] public long PlaceId;
}

/// <summary> Set a CTF flag post for <see cref="Team"/>. </summary>
[ProtoContract]
public class SetCtfPostMsg
{
    [ProtoMember(1)] public long PlaceId;
    /// <summary>
    /// Team number of the post being set.
    /// </summary>
    [ProtoMember(2)] public int Team;
}

/// <summary> Clear every flag post on a place. </summary>
[ProtoContract]
public class ClearCtfPostsMsg
{
    [ProtoMember(1)] public long PlaceId;
}

/// <summary> Add a MurderMystery pickup tile to the place. </summary>
[ProtoContract]
public class AddMmPickupMsg
{
    [ProtoMember(1)] public long PlaceId;
}

/// <summary> Empties the place's MurderMystery pickup tile list. </summary>
[ProtoContract]
public class ClearMmPickupsMsg
{
    [ProtoMember(1)] public long PlaceId;
}

/// <summary> Removes the single pickup tile at <see cref="Index"/>. </summary>
[ProtoContract]
public class RemoveMmPickupMsg
{
    [ProtoMember(1)] public long PlaceId;
    /// <summary>
    /// Index into the MmPickup arrays of PlaceListEntryMsg; removing an entry shifts later indices
    /// down.
    /// </summary>
    [ProtoMember(2)] public int Index;
}

/// <summary> Request the place's MurderMystery event config for the manager. </summary>
[ProtoContract]
public class RequestMmConfigMsg
{
    [ProtoMember(1)] public long PlaceId;
    /// <summary>
    /// Picks which MurderMystery event's config is returned.
    /// </summary>
    [ProtoMember(2)] public string EventCode;
}

/// <summary> Reply to <see cref="RequestMmConfigMsg"/>. MmEventCodes lists the MurderMystery events at this place
/// and AttributesJson holds the config for EventCode. </summary>
[ProtoContract]
public class MmConfigMsg
{
    [ProtoMember(1)] public long PlaceId;
    [ProtoMember(2)] public string EventCode;
    [ProtoMember(3)] public string[] MmEventCodes;
    /// <summary>
    /// Config carried as raw JSON text.
    /// </summary>
    [ProtoMember(4)] public string AttributesJson;
}

/// <summary>
/// Save the MurderMystery attributes for EventCode.
/// </summary>
[ProtoContract]
public class SaveMmConfigMsg
{
    [ProtoMember(1)] public string EventCode;
    [ProtoMember(2)] public string AttributesJson;
    /// <summary>
    /// Place where EventCode is configured.
    /// </summary>
    [ProtoMember(3)] public long PlaceId;
}

/// <summary> Asks the server for the place's MurderMystery pickup tiles. </summary>
[ProtoContract]
public class ListMmPickupsMsg
{
    [ProtoMember(1)] public long PlaceId;
}

// Hunger Games authoring messages.

/// <summary> Set the place's Hunger Games zone radius. </summary>
[ProtoContract]
public class SetHgZoneMsg
{
    [ProtoMember(1)] public long PlaceId;
    /// <summary>
    /// Zone radius in blocks around the place.
    /// </summary>
    [ProtoMember(2)] public float Radius;
}

/// <summary> Add one loot spot of the given tier. </summary>
[ProtoContract]
public class AddHgLootMsg
{
    [ProtoMember(1)] public long PlaceId;
    /// <summary>
    /// Tier name, one of the Tiers listed in HgSetupMsg.
    /// </summary>
    [ProtoMember(2)] public string Tier;
}

/// <summary> Empty the place's loot spots. </summary>
[ProtoContract]
public class ClearHgLootMsg
{
    [ProtoMember(1)] public long PlaceId;
}

/// <summary> Ask for the place's Hunger Games loot spots. </summary>
[ProtoContract]
public class ListHgLootMsg
{
    [ProtoMember(1)] public long PlaceId;
}

/// <summary> Ask for the Hunger Games setup data of a place. EventCode picks the Hunger Games event
/// whose config the reply carries. </summary>
[ProtoContract]
public class RequestHgSetupMsg
{
    [ProtoMember(1)] public long PlaceId;
    [ProtoMember(2)] public string EventCode;
}

/// <summary> Reply to <see cref="RequestHgSetupMsg"/>. Parallel arrays:
/// SpotTier[i] is the tier of the loot spot at (SpotX[i], SpotY[i], SpotZ[i]).
/// LootTablesJson / ZonePhasesJson are the current config values for EventCode. </summary>
[ProtoContract]
public class HgSetupMsg
{
    [ProtoMember(1)] public long PlaceId;
    [ProtoMember(2)] public string EventCode;
    [ProtoMember(3)] public string Overview;
    [ProtoMember(4)] public string[] Tiers;
    /// <summary>
    /// Parallel to Tiers: TierSummaries[i] describes Tiers[i].
    /// </summary>
    [ProtoMember(5)] public string[] TierSummaries;
    /// <summary>
    /// SpotX, SpotY, SpotZ and SpotTier share one length; RemoveHgLootMsg and SetHgLootTierMsg
    /// indices refer to this order.
    /// </summary>
    [ProtoMember(6)] public int[] SpotX;
    [ProtoMember(7)] public int[] SpotY;
    [ProtoMember(8)] public int[] SpotZ;
    [ProtoMember(9)] public string[] SpotTier;
    [ProtoMember(10)] public bool HasBounds;
    [ProtoMember(11)] public int SpawnCount;
    /// <summary>
    /// Compare with SpawnCount to see how many spawns are still missing.
    /// </summary>
    [ProtoMember(12)] public int RequiredSpawns;
    [ProtoMember(13)] public bool ZoneSet;
    [ProtoMember(14)] public bool UsesCornucopiaTier;
    /// <summary>
    /// Setup problems shown to the author.
    /// </summary>
    [ProtoMember(15)] public string[] Warnings;
    [ProtoMember(16)] public string LootTablesJson;
    [ProtoMember(17)] public string ZonePhasesJson;
    [ProtoMember(18)] public float ZoneRadius;
    /// <summary>
    /// Hunger Games event codes at this place, the choices for EventCode.
    /// </summary>
    [ProtoMember(19)] public string[] HgEventCodes;
}

/// <summary> Ask the server to generate a loot layout for the place. </summary>
[ProtoContract]
public class GenerateHgLayoutMsg
{
    [ProtoMember(1)] public long PlaceId;
    [ProtoMember(2)] public float Radius;
    /// <summary>
    /// Places the generated spots on the ground surface.
    /// </summary>
    [ProtoMember(3)] public bool SnapToTerrain;
}

/// <summary> Turn the loot preview for a place on or off. </summary>
[ProtoContract]
public class HgPreviewMsg
{
    [ProtoMember(1)] public long PlaceId;
    [ProtoMember(2)] public bool Enabled;
}

/// <summary> Save Hunger Games config: loot tables (<see cref="LootTablesJson"/>) and/or zone phases
/// (<see cref="ZonePhasesJson"/>). ApplyToAllHgEvents applies the change to every Hunger Games event at the place. </summary>
[ProtoContract]
public class SaveHgConfigMsg
{
    [ProtoMember(1)] public string EventCode;
    [ProtoMember(2)] public string LootTablesJson;
    [ProtoMember(3)] public string ZonePhasesJson;
    [ProtoMember(4)] public long PlaceId;
    /// <summary>
    /// When true, the config is written to every Hunger Games event at the place, not only
    /// EventCode.
    /// </summary>
    [ProtoMember(5)] public bool ApplyToAllHgEvents;
}

/// <summary> Remove the loot spot at <see cref="Index"/>. </summary>
[ProtoContract]
public class RemoveHgLootMsg
{
    [ProtoMember(1)] public long PlaceId;
    /// <summary>
    /// Spot index in HgSetupMsg order; later spots shift down after removal.
    /// </summary>
    [ProtoMember(2)] public int Index;
}

/// <summary> Set the tier of the loot spot at <see cref="Index"/>. </summary>
[ProtoContract]
public class SetHgLootTierMsg
{
    [ProtoMember(1)] public long PlaceId;
    [ProtoMember(2)] public int Index;
    [ProtoMember(3)] public string Tier;
}

/// <summary>
/// Live CTF flag carriers. CarrierUids[i] carries the flag of team FlagTeams[i].
/// </summary>
[ProtoContract]
public class CtfCarriersMsg
{
    /// <summary>
    /// Must have the same length as FlagTeams.
    /// </summary>
    [ProtoMember(1)] public string[] CarrierUids;
    [ProtoMember(2)] public int[] FlagTeams;
}

/// <summary>
/// Live Hunger Games zone status: center, current and target radius, time to target and players alive.
/// </summary>
[ProtoContract]
public class HgZoneStateMsg
{
    [ProtoMember(1)] public bool Active;
    /// <summary>
    /// X, Y, Z give the zone center in world coordinates.
    /// </summary>
    [ProtoMember(2)] public double X;
    [ProtoMember(3)] public double Y;
    [ProtoMember(4)] public double Z;
    [ProtoMember(5)] public float RadiusNow;
    [ProtoMember(6)] public float RadiusTarget;
    /// <summary>
    /// Time left before RadiusNow reaches RadiusTarget.
    /// </summary>
    [ProtoMember(7)] public float SecondsToTarget;
    [ProtoMember(8)] public int AliveCount;
}

/// <summary> Client asks the server to move the spawn point at <see cref="Index"/>.</summary>
[ProtoContract]
public class MoveSpawnPointMsg
{
    [ProtoMember(1)] public long PlaceId;
    /// <summary>
    /// Index into the spawn arrays of PlaceListEntryMsg.
    /// </summary>
    [ProtoMember(2)] public int Index;
}

/// <summary> Client asks the server to remove one spawn point by index. </summary>
[ProtoContract]
public class RemoveSpawnPointMsg
{
    [ProtoMember(1)] public long PlaceId;
    /// <summary>
    /// Same index space as MoveSpawnPointMsg.Index.
    /// </summary>
    [ProtoMember(2)] public int SpawnIndex;
}

/// <summary> Client asks the server to delete the place from the registry. </summary>
[ProtoContract]
public class DeletePlaceMsg
{
    [ProtoMember(1)] public long PlaceId;
}

/// <summary>
/// Client asks to be teleported to the place.
/// </summary>
[ProtoContract]
public class TeleportToPlaceMsg
{
    [ProtoMember(1)] public long PlaceId;
}

/// <summary>
/// Server to client result of a place operation.
/// </summary>
[ProtoContract]
public class PlaceOperationResultMsg
{
    [ProtoMember(1)] public bool Success;
    /// <summary>
    /// Human-readable summary for the UI: a failure reason on error, or a confirmation on success.
    /// </summary>
    [ProtoMember(2)] public string Message;
    /// <summary>
    /// Place the result refers to, so the UI can refresh that entry.
    /// </summary>
    [ProtoMember(3)] public long PlaceId;
}

/// <summary> Set the place's King of the Hill hill on the block under the sender's feet. </summary>
[ProtoContract]
public class SetKothHillMsg
{
    [ProtoMember(1)] public long PlaceId;
    [ProtoMember(2)] public float Radius;
    /// <summary>
    /// Blocks above the hill's floor that still count; 0 or less takes the default.
    /// </summary>
    [ProtoMember(3)] public float Height;
}

/// <summary> Give the parkour checkpoint block under the sender's feet its order and finish flag. </summary>
[ProtoContract]
public class SetParkourCheckpointMsg
{
    [ProtoMember(1)] public long PlaceId;
    [ProtoMember(2)] public int Index;
    [ProtoMember(3)] public bool IsFinish;
}
