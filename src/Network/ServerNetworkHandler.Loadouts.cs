using System;
using System.Collections.Generic;
using System.Linq;
using lanlara.src.EventManagers;
using lanlara.src.EventManagers.eventBehavior.Shared;
using lanlara.src.EventManagers.events;
using lanlara.src.QueueManagers;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using static lanlara.src.EventManagers.LoadoutManager;

namespace lanlara.src.Network
{
    /// <summary>Loadout and outfit sets (admin), the players' loadout pick and defaults, and the
    /// admins' inventory audit.</summary>
    public partial class ServerNetworkHandler
    {
        /// <summary>How long a player has to pick a set before the default or the first one is used.</summary>
        public const float LoadoutPickSeconds = 20;

        /// <summary>Each admin's last audit request, so a refresh after an action keeps its filters.</summary>
        private readonly Dictionary<string, RequestInventoryAuditMsg> auditRequests = new Dictionary<string, RequestInventoryAuditMsg>();

        partial void RegisterLoadoutHandlers()
        {
            OnAdmin<RequestLoadoutListMsg>((player, msg) => SendLoadoutList(player, msg.Kind));
            OnAdmin<SaveLoadoutMsg>(OnSaveLoadout);
            OnAdmin<SaveLoadoutFromInvMsg>(OnSaveLoadoutFromInv);
            OnAdmin<DeleteLoadoutSetMsg>(OnDeleteLoadoutSet);
            OnAdmin<ImportInlineSetsMsg>(OnImportInlineSets);

            On<LoadoutPickResponseMsg>(OnLoadoutPick);
            On<ClearLoadoutDefaultMsg>((player, msg) =>
            {
                manager.LoadoutPreferences.Clear(player.PlayerUID, manager.FindEvent(msg.EventCode)?.Code ?? msg.EventCode);
                SendLoadoutDefaults(player);
            });
            On<RequestLoadoutDefaultsMsg>((player, msg) => SendLoadoutDefaults(player));

            OnAdmin<RequestInventoryAuditMsg>((player, msg) =>
            {
                auditRequests[player.PlayerUID] = msg;
                Send(BuildInventoryAudit(msg), player);
            });
            OnAdmin<RequestInventoryBackupDetailMsg>(OnBackupDetail);
            OnAdmin<InventoryBackupActionMsg>(OnBackupAction);
            sapi.ChatCommands.Create("eventadmin")
                .WithDescription("Event admin tools: /eventadmin inv restore <player> hands back a parked inventory snapshot")
                .RequiresPrivilege(Privilege.controlserver)
                .HandleWith(OnEventAdminCommand);
        }

        // ---- the two set stores ----

        /// <summary>"outfit" is the outfit store; "loadout" or anything else the loadout store.</summary>
        private LoadoutManager Store(string kind) => kind == "outfit" ? manager.Outfits : manager.Loadouts;

        /// <summary>A known event's own code, so a set never lands under another casing of it.</summary>
        private string EventCodeOf(string code) => manager.FindEvent(code)?.Code ?? code;

        /// <summary>Every event, with or without sets, and any other code the store holds.</summary>
        private void SendLoadoutList(IServerPlayer player, string kind)
        {
            var all = Store(kind).GetAll();
            var codes = manager.Events.Values.Select(e => e.Code).Union(all.Keys).OrderBy(c => c, StringComparer.OrdinalIgnoreCase);
            Send(new LoadoutListMsg
            {
                Kind = kind ?? "loadout",
                Events = codes.Select(code => new LoadoutEventMsg
                {
                    EventCode = code,
                    Sets = all.GetValueOrDefault(code, new List<LoadoutSet>()).Select(s => new LoadoutSetMsg
                    {
                        Name = s.Name,
                        ItemCodes = s.Items.Select(i => i.Code).ToArray(),
                        ItemQuantities = s.Items.Select(i => i.Quantity).ToArray()
                    }).ToArray()
                }).ToArray()
            }, player);
        }

        /// <summary>A set goes under a code the store can name a file by, with a name.</summary>
        private bool CheckSetTarget(IServerPlayer player, string eventCode, string setName)
        {
            if (!IsValidEventCode(eventCode)) Tell(player, $"'{eventCode}' is not a usable event code.");
            else if (string.IsNullOrWhiteSpace(setName)) Tell(player, "The set needs a name.");
            else return true;
            return false;
        }

        private void OnSaveLoadout(IServerPlayer player, SaveLoadoutMsg msg)
        {
            string code = EventCodeOf(msg.EventCode);
            var codes = msg.ItemCodes ?? new string[0];
            var quantities = msg.ItemQuantities ?? new int[0];
            if (codes.Length != quantities.Length) Tell(player, "The set was not saved: every item needs its quantity.");
            else if (CheckSetTarget(player, code, msg.SetName))
            {
                Store(msg.Kind).AddSet(code, new LoadoutSet
                {
                    Name = msg.SetName,
                    Items = codes.Zip(quantities, (c, q) => new LoadoutEntry { Code = c, Quantity = q }).ToList()
                });
                Tell(player, $"Saved '{msg.SetName}' for {code}.");
            }
            SendLoadoutList(player, msg.Kind);
        }

        private void OnSaveLoadoutFromInv(IServerPlayer player, SaveLoadoutFromInvMsg msg)
        {
            string code = EventCodeOf(msg.EventCode);
            if (CheckSetTarget(player, code, msg.SetName))
            {
                var store = Store(msg.Kind);
                var set = store.BuildFromInventory(player);
                set.Name = msg.SetName;
                store.AddSet(code, set);
                Tell(player, $"Saved '{msg.SetName}' for {code} from your inventory ({set.Items.Count} stacks).");
            }
            SendLoadoutList(player, msg.Kind);
        }

        private void OnDeleteLoadoutSet(IServerPlayer player, DeleteLoadoutSetMsg msg)
        {
            if (!Store(msg.Kind).DeleteSet(EventCodeOf(msg.EventCode), msg.SetName)) Tell(player, $"{msg.EventCode} has no set '{msg.SetName}'.");
            SendLoadoutList(player, msg.Kind);
        }

        /// <summary>Copies the event file's own sets into the store; sets already there keep theirs.</summary>
        private void OnImportInlineSets(IServerPlayer player, ImportInlineSetsMsg msg)
        {
            var ev = manager.FindEvent(msg.EventCode);
            if (ev == null || !IsValidEventCode(ev.Code)) Tell(player, $"There is no event '{msg.EventCode}' to import from.");
            else
            {
                int added = Store(msg.Kind).AddSets(ev.Code, msg.Kind == "outfit" ? WardrobeSets(ev) : ev.InlineLoadouts);
                Tell(player, $"Imported {added} set(s) into {ev.Code}.");
            }
            SendLoadoutList(player, msg.Kind);
        }

        /// <summary>The outfits a behaviour of the event wears its players in, one set each.</summary>
        private static List<LoadoutSet> WardrobeSets(CANEvent ev)
        {
            var wardrobe = ev.Behaviors.OfType<IOutfitWardrobe>().Select(b => b.Wardrobe).FirstOrDefault(w => w != null);
            return wardrobe?.Select((codes, i) => new LoadoutSet
            {
                Name = "Outfit " + (i + 1),
                Items = codes.Select(c => new LoadoutEntry { Code = c, Quantity = 1 }).ToList()
            }).ToList() ?? new List<LoadoutSet>();
        }

        // ---- the player's pick and defaults ----

        /// <summary>The sets a player of the event chooses from: the managed ones, else the event
        /// file's own (as GiveLoadout hands them out).</summary>
        private List<LoadoutSet> PickableSets(CANEvent ev)
        {
            var sets = manager.Loadouts.GetSets(ev.Code);
            return sets.Count > 0 ? sets : ev.InlineLoadouts;
        }

        /// <summary>The event's sets as the event list and the pick prompt show them.</summary>
        private LoadoutSetInfoMsg[] LoadoutSetInfos(CANEvent ev)
        {
            var sets = PickableSets(ev);
            return LoadoutSetInfoMsg.FromArrays(sets.Select(s => s.Name).ToArray(),
                sets.Select(s => string.Join(",", s.Items.Select(i => i.Code))).ToArray(),
                sets.Select(s => string.Join(", ", s.Items.Select(i => $"{i.Quantity}x {i.Code}"))).ToArray());
        }

        /// <summary>
        /// Called as a registration is queued, before any lineup can take it: a player who named
        /// no set, has no default for the event and has several to choose from is held out of
        /// lineups until they pick or the time is up.
        /// </summary>
        public void HoldForLoadoutPick(Registration registration)
        {
            if (registration.LoadoutSet == null && PickableSets(registration.Event).Count > 1
                && manager.LoadoutPreferences.Get(registration.Uids[0], registration.Event.Code) == null)
                registration.PickPendingUntilMs = registration.QueuedAtMs + (long)(LoadoutPickSeconds * 1000);
        }

        partial void OnJoined(IServerPlayer player, Registration registration)
        {
            if (registration.PickPendingUntilMs <= sapi.World.ElapsedMilliseconds) return;
            // No match exists yet, so the registration's guid is what the answer names.
            Send(new LoadoutPickRequestMsg
            {
                EventCode = registration.Event.Code,
                Sets = LoadoutSetInfos(registration.Event),
                TimeoutSeconds = LoadoutPickSeconds,
                CurrentDefault = manager.LoadoutPreferences.Get(player.PlayerUID, registration.Event.Code),
                RegistrationGuid = registration.Guid
            }, player);
        }

        private void OnLoadoutPick(IServerPlayer player, LoadoutPickResponseMsg msg)
        {
            var registration = manager.RegistrationOf(player.PlayerUID);
            var set = registration == null || registration.Guid != msg.RegistrationGuid ? null
                : PickableSets(registration.Event).FirstOrDefault(s => string.Equals(s.Name, msg.SetName, StringComparison.OrdinalIgnoreCase));
            if (set == null)
            {
                Tell(player, "That loadout choice is no longer open.");
                return;
            }
            registration.LoadoutSet = set.Name;
            registration.PickPendingUntilMs = 0;
            if (msg.MakeDefault) manager.LoadoutPreferences.Set(player.PlayerUID, registration.Event.Code, set.Name);
        }

        private void SendLoadoutDefaults(IServerPlayer player) => Send(new LoadoutDefaultsListMsg
        {
            Entries = manager.LoadoutPreferences.GetAllForPlayer(player.PlayerUID)
                .Select(p => new LoadoutDefaultEntryMsg { EventCode = p.eventCode, SetName = p.setName }).ToArray()
        }, player);

        // ---- inventory audit ----

        /// <summary>Present, yet not even its save time could be read.</summary>
        private static bool Unreadable(InventoryBackupInfo info) => info.Present && info.SavedAtUnix <= 0;

        /// <summary>
        /// A row for every player checked (online, or everyone known) who has a live or parked
        /// backup or whose last snapshot in the audit log was never given back; the log's history.
        /// </summary>
        private InventoryAuditListMsg BuildInventoryAudit(RequestInventoryAuditMsg msg)
        {
            var online = sapi.World.AllOnlinePlayers.OfType<IServerPlayer>().ToList();
            var players = (msg.IncludeEveryone ? sapi.World.AllPlayers.OfType<IServerPlayer>() : online)
                .Where(p => string.IsNullOrEmpty(msg.NameFilter) || p.PlayerName.IndexOf(msg.NameFilter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            var log = InventoryAuditLog.Read(sapi);
            var rows = new List<InventoryAuditRowMsg>();
            foreach (var player in players)
            {
                var live = PlayerInventoryBackup.Describe(player, sapi);
                var parked = PlayerInventoryBackup.Describe(player, sapi, parked: true);
                // Handing a parked snapshot back settles a Taken as a Returned does.
                bool unsettled = log.FirstOrDefault(e => e.PlayerUid == player.PlayerUID && (e.Kind == InventoryAuditKind.Taken
                    || e.Kind == InventoryAuditKind.Returned || e.Kind == InventoryAuditKind.ParkedRestored))?.Kind == InventoryAuditKind.Taken;
                if (!live.Present && !parked.Present && !unsettled) continue;
                rows.Add(new InventoryAuditRowMsg
                {
                    PlayerUid = player.PlayerUID,
                    PlayerName = player.PlayerName,
                    Online = online.Contains(player),
                    InMatch = manager.RunningEventOf(player.PlayerUID) != null,
                    HasActive = live.Present,
                    ActiveStacks = live.StackCount,
                    ActiveEventCode = live.EventCode,
                    ActiveAgeSeconds = live.AgeSeconds,
                    ActiveKeepLive = live.KeepLiveInventory,
                    HasParked = parked.Present,
                    ParkedStacks = parked.StackCount,
                    ParkedEventCode = parked.EventCode,
                    ParkedAgeSeconds = parked.AgeSeconds,
                    Unreadable = Unreadable(live) || Unreadable(parked),
                    UnsettledInHistory = unsettled
                });
            }
            return new InventoryAuditListMsg
            {
                Rows = rows.ToArray(),
                History = InventoryAuditLog.Read(sapi, msg.HistoryUid, msg.HistoryLimit).Select(e => new InventoryAuditHistoryMsg
                {
                    AtUnix = e.AtUnix, Kind = (int)e.Kind, PlayerUid = e.PlayerUid, PlayerName = e.PlayerName,
                    EventCode = e.EventCode, StackCount = e.StackCount, Detail = e.Detail
                }).ToArray(),
                AuditEnabled = InventoryAuditLog.Enabled,
                PlayersChecked = players.Count,
                Unreadable = rows.Count(r => r.Unreadable)
            };
        }

        private void OnBackupDetail(IServerPlayer admin, RequestInventoryBackupDetailMsg msg)
        {
            if (!(sapi.World.PlayerByUid(msg.PlayerUid) is IServerPlayer player))
            {
                Tell(admin, "No such player.");
                return;
            }
            var info = PlayerInventoryBackup.Describe(player, sapi, msg.Parked);
            Send(new InventoryBackupDetailMsg
            {
                PlayerUid = player.PlayerUID,
                PlayerName = player.PlayerName,
                Parked = msg.Parked,
                Present = info.Present,
                SavedAtUnix = info.SavedAtUnix,
                EventCode = info.EventCode,
                StackCount = info.StackCount,
                KeepLive = info.KeepLiveInventory,
                Health = info.Health,
                MaxHealth = info.MaxHealth,
                ItemCodes = info.Items.Select(i => i.Item).ToArray(),
                Quantities = info.Items.Select(i => i.Total).ToArray(),
                Resolved = info.Items.Select(i => i.Resolvable).ToArray()
            }, admin);
        }

        private void OnBackupAction(IServerPlayer admin, InventoryBackupActionMsg msg)
        {
            if (msg.Action != InventoryBackupAction.RestoreParked) return;
            var player = sapi.World.AllOnlinePlayers.OfType<IServerPlayer>().FirstOrDefault(p => p.PlayerUID == msg.PlayerUid);
            Tell(admin, PlayerInventoryBackup.RestoreParked(player, sapi, admin.PlayerName).Message);
            Send(BuildInventoryAudit(auditRequests.GetValueOrDefault(admin.PlayerUID) ?? new RequestInventoryAuditMsg()), admin);
        }

        /// <summary>/eventadmin inv restore &lt;player&gt;: hands an online player's parked snapshot back.</summary>
        private TextCommandResult OnEventAdminCommand(TextCommandCallingArgs args)
        {
            if (args.RawArgs.PopWord() != "inv" || args.RawArgs.PopWord() != "restore")
                return TextCommandResult.Error("Usage: /eventadmin inv restore <player>");
            string name = args.RawArgs.PopWord();
            var player = sapi.World.AllOnlinePlayers.OfType<IServerPlayer>().FirstOrDefault(p => string.Equals(p.PlayerName, name, StringComparison.OrdinalIgnoreCase));
            var result = PlayerInventoryBackup.RestoreParked(player, sapi, args.Caller.Player?.PlayerName);
            return result.Restored ? TextCommandResult.Success(result.Message) : TextCommandResult.Error(result.Message);
        }
    }
}
