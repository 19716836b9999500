/*
 * Draws the Debug, Events and Reward & Entry-Fee tabs of the admin panel as ImGui immediate-mode
 * code. Each method runs every frame, reads the latest server snapshots held by networkHandler,
 * and turns clicks into admin messages that are also recorded through LogAction. Selections such
 * as dbgEventCode, dbgTournamentId and rewardEventCode live in fields between frames and are
 * checked against the current list on every frame. The reward editor works as a request-and-load
 * cycle: DrawRewardsTab asks for a config when the selection differs from rewardRequested,
 * LoadRewardEditor copies a received config into the rw* buffers and sets rewardLoadedFor, and the
 * editor draws only once that matches; SaveRewardConfig packs the buffers back into a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using ImGuiNET;
using lanlara.src.Network;
using lanlara.src.EventManagers.events;
using lanlara.src.Tournaments;

namespace lanlara.src.Gui
{
    public partial class AdminPanelDialog
    {
        // =====================================================================
        // Debug
        // =====================================================================
        //
        // Tests events by pitting them against bots. Bot matches run on a
        // throwaway copy of the event, with rewards, the entry fee and rating off.

        void DrawDebugTab()
        {
            // The sections draw in a fixed order, and each returns early on its own when its data
            // is missing, so an unloaded list in one section does not hide the sections after it.
            DrawDebugState();
            ImGui.Separator();
            DrawDebugMatches();
            ImGui.Separator();
            DrawDebugTournaments();
            ImGui.Separator();
            DrawActionLog();
        }

        /// <summary>
        /// Sets up a bot match: picks an event from the admin event list, a bot count and a mode,
        /// then sends BotMatch. The same section also offers a force start from the queue for the
        /// chosen event.
        /// </summary>
        void DrawDebugMatches()
        {
            SectionHeader("Try an event against bots", "dbgevents",
                () => networkHandler.RequestAdminEventList());

            // The null-conditional treats an unloaded snapshot and a snapshot with no Events array
            // the same way, as "not loaded".
            var list = networkHandler.AdminEventList.Value?.Events;
            if (list == null || list.Length == 0)
            {
                EmptyState("Event list not loaded.", "Press Refresh above.");
                return;
            }

            var codes = list.Select(static e => e.Code).ToArray();
            // IndexOf returns -1 when dbgEventCode is null or not in the list, and Math.Max turns
            // that into 0 so the combo shows the first event; for example codes ["a","b"] with a
            // stored "c" gives -1, then 0, then "a".
            var sel = Math.Max(0, Array.IndexOf(codes, dbgEventCode));
            ImGui.SetNextItemWidth(220f);
            // Combo returns true only when the user picks a different entry, and sel then holds
            // the new index.
            if (ImGui.Combo("Event##dbg", ref sel, codes, codes.Length))
            {
                dbgEventCode = codes[sel];
            }

            // Adopts the shown event on first draw, or when the stored one left the list, so the
            // send buttons below always go out with the event code the combo displays.
            if (dbgEventCode != codes[sel])
            {
                dbgEventCode = codes[sel];
            }

            // The count is kept between 1 and 32 by the bounds passed here.
            IntField("Bots", ref dbgBotCount, 1, 32, 80f);
            HelpMarker((dbgBotMode == (int)BotMatchMode.Play
                    ? "You plus this many bot sides. "
                    : "This many bot sides, without you. ")
                + "Enough of them to satisfy the mode's minimum or it will end as soon as it starts.\n\n"
                + "The match runs on a throwaway copy of the event: bots are grown into it, and rewards, the entry fee and rating are all off. The event's own config is untouched.");
            ImGui.SameLine();
            ImGui.SetNextItemWidth(150f);
            // dbgBotMode is one int that indexes BotModeLabels and BotModeButtons and is also cast
            // to BotMatchMode, so both arrays must be ordered like the enum values.
            ImGui.Combo("Your part##dbgmode", ref dbgBotMode, BotModeLabels, BotModeLabels.Length);
            HelpMarker("Play: you are in the line-up, fighting the bots.\n\n"
                + "Watch: bots only, and you are seated as an observer as soon as it has an arena - the quick way to look at the spectator HUD and the broadcast camera.\n\n"
                + "Leave running: bots only and you are not touched at all. Use this to test joining the ordinary way afterwards, from the browser or /canspectate.\n\n"
                + "The last two need at least two bots: with you out of the line-up, they are the only sides there are.");
            ImGui.TextDisabled(dbgBotMode == (int)BotMatchMode.Play
                ? $"You and {dbgBotCount} bot(s) on '{dbgEventCode}'."
                : $"{dbgBotCount} bot(s) on '{dbgEventCode}', you {(dbgBotMode == (int)BotMatchMode.Watch ? "watching." : "not involved.")}");

            // A bot-only match with a single participant is over before it begins.
            bool needsTwo = dbgBotMode != (int)BotMatchMode.Play && dbgBotCount < 2;
            // Every BeginDisabled needs its matching EndDisabled after the button, and a disabled
            // button reports no click, so nothing is sent while needsTwo holds.
            ImGui.BeginDisabled(needsTwo);
            if (GoButton(BotModeButtons[dbgBotMode]))
            {
                // The bot count travels as the numeric argument and the mode as the enum argument
                // of the same admin action.
                networkHandler.SendAdminAction(AdminAction.BotMatch, dbgEventCode, dbgBotCount, (BotMatchMode)dbgBotMode);
                LogAction(true, "> bot match: " + dbgEventCode + " x" + dbgBotCount + " (" + BotModeLabels[dbgBotMode].ToLowerInvariant() + ")");
            }
            ImGui.EndDisabled();
            if (needsTwo)
            {
                ImGui.SameLine();
                ImGui.TextColored(ColWarn, "needs at least 2 bots without you");
            }

            ImGui.SameLine();
            if (ImGui.Button("Force start from queue"))
            {
                // Sends AnnounceEvent for the combo's event, with 0 and Play in the count and mode
                // slots.
                networkHandler.SendAdminAction(AdminAction.AnnounceEvent, dbgEventCode, 0, BotMatchMode.Play);
                LogAction(true, "> force start: " + dbgEventCode);
            }
            HelpMarker("Starts this event from whoever is queued for it right now, ignoring the minimum. Nothing to do with bots.");
        }

        /// <summary>
        /// Gives tournament debugging tools: choose a tournament from the list, fill it with bot
        /// entrants during signup, or force the next match while it runs.
        /// </summary>
        void DrawDebugTournaments()
        {
            SectionHeader("Tournaments", "dbgtour", () =>
            {
                networkHandler.RequestTournamentList(false);
                // The bracket is requested only once an id has been chosen; a value of 0 or less
                // means nothing is selected.
                if (dbgTournamentId > 0) networkHandler.RequestTournamentBracket(dbgTournamentId);
            });

            var list = networkHandler.TournamentList.Value;
            if (list == null || list.Count == 0)
            {
                EmptyState("No tournaments yet.", "Create one on the Tournaments tab.");
                return;
            }

            var names = new string[list.Count];
            for (int i = 0; i < list.Count; i++)
                names[i] = "#" + list.Ids[i] + " " + list.NameAt(i) + " [" + StateLabel(list.StateAt(i)) + "]";

            // sel stays 0 when the stored id is not found; if an id appeared twice, the loop would
            // keep the last match.
            int sel = 0;
            for (int i = 0; i < list.Count; i++)
                if (list.Ids[i] == dbgTournamentId) sel = i;

            ImGui.SetNextItemWidth(300f);
            if (ImGui.Combo("Tournament##dbg", ref sel, names, names.Length))
                dbgTournamentId = list.Ids[sel];
            // Nothing picked yet, or the remembered id left the list: adopting the shown row keeps
            // the action buttons pointed at the tournament the combo displays.
            if (dbgTournamentId != list.Ids[sel]) dbgTournamentId = list.Ids[sel];

            // The state is read at sel after the id has been reconciled, so the buttons below are
            // enabled or disabled for the row the combo actually shows.
            var state = (TournamentState)list.StateAt(sel);

            IntField("Bot entrants", ref dbgTournamentBots, 1, 64, 80f);
            HelpMarker("Bots cannot pay an entry fee, so a tournament with one configured will refuse them.");

            // Entrants can only be added before the bracket is drawn, and matches
            // can only be called while it runs, so the button that does not apply
            // is greyed out rather than left clickable.
            bool signup = state == TournamentState.Signup || state == TournamentState.Seeded
                       || state == TournamentState.Draft;

            ImGui.SameLine();
            ImGui.BeginDisabled(!signup);
            if (GoButton("Fill with bots"))
            {
                // "bots" carries the entrant count through SendTourDebug's integer argument.
                SendTourDebug("bots", dbgTournamentBots);
                LogAction(true, "> tournament #" + dbgTournamentId + ": +" + dbgTournamentBots + " bots");
            }
            ImGui.EndDisabled();

            ImGui.SameLine();
            ImGui.BeginDisabled(state != TournamentState.Running);
            if (ImGui.Button("Call next match now"))
            {
                // "forcecall" needs no number, so 0 fills the integer slot.
                SendTourDebug("forcecall", 0);
                LogAction(true, "> tournament #" + dbgTournamentId + ": force-call");
            }
            ImGui.EndDisabled();
            HelpMarker("Ignores the parallel-match limit. If nothing can be called it says why - someone offline, no free arena.");

            if (!signup)
                ImGui.TextDisabled("Bots can only be added before the bracket starts.");
            if (state != TournamentState.Running)
                ImGui.TextDisabled("Matches can only be called while the bracket is running.");
        }

        /// <summary>
        /// Builds a tournament admin message for dbgTournamentId and puts intArg in MatchId, which
        /// holds the bot count for "bots" and 0 for "forcecall". It then asks for the tournament
        /// list again so the state labels update; the bracket is not requested here.
        /// </summary>
        void SendTourDebug(string action, int intArg)
        {
            networkHandler.SendTournamentAdminAction(new TournamentAdminActionMsg
            {
                Action = action,
                TournamentId = dbgTournamentId,
                MatchId = intArg
            });

            networkHandler.RequestTournamentList(false);
        }

        // What the server is doing right now, and the safety valves for doing too much.
        void DrawDebugState()
        {
            // The third argument is the section's subtitle, and the lambda is the request the
            // section refreshes with.
            SectionHeader("Server state", "dbgstate",
                () => networkHandler.RequestScheduleState(),
                "Testing tools. Bot matches never touch Elo or the leaderboard.");

            var s = networkHandler.ScheduleState.Value;
            if (s == null)
            {
                EmptyState("Schedule state not loaded.", "Press Refresh above.");
                return;
            }

            ImGui.Text("Running matches:");
            ImGui.SameLine();
            // Shows the count as "running / max", for example "2 / 4", in the OK colour when at
            // least one match runs and muted when none do.
            ImGui.TextColored(s.RunningEvents > 0 ? ColOk : ColMuted, s.RunningEvents + " / " + s.MaxConcurrentEvents);
            ImGui.SameLine();
            ImGui.TextDisabled("   |   Auto-scheduler:");
            ImGui.SameLine();
            ImGui.TextColored(s.Enabled ? ColOk : ColMuted, s.Enabled ? "on, every " + s.IntervalMinutes + " min" : "off");
            // The field shows the server's interval; an edit sends it and fetches the state again.
            int minutes = s.IntervalMinutes;
            // The local minutes value is reloaded from the snapshot on every frame, so the field
            // always shows the server's interval. When IntField reports an edit within 1 to 43200
            // (30 days), the new value goes out at once and the state is fetched again.
            if (IntField("Scheduler interval (min)##schedint", ref minutes, 1, 43200))
            {
                networkHandler.SendAdminAction(AdminAction.ScheduleInterval, null, minutes, BotMatchMode.Play);
                networkHandler.RequestScheduleState();
                LogAction(true, "> scheduler every " + minutes + " min");
            }

            if (ImGui.SmallButton(s.Enabled ? "Pause scheduler" : "Resume scheduler"))
            {
                // The action is chosen from the last fetched Enabled flag, so the button sends the
                // opposite of what the snapshot says; the state is requested again right away so
                // the label can catch up.
                networkHandler.SendAdminAction(s.Enabled ? AdminAction.ScheduleOff : AdminAction.ScheduleOn, null, 0, BotMatchMode.Play);
                networkHandler.RequestScheduleState();
                LogAction(true, s.Enabled ? "> scheduler paused" : "> scheduler resumed");
            }
            ImGui.SameLine();
            HelpMarkerInline("A running tournament pauses the auto-scheduler when configured to.");

            ImGui.SameLine();
            ImGui.BeginDisabled(s.RunningEvents == 0);
            // dbgStopArmed is passed by ref so the button's armed flag survives between frames,
            // and the second label includes the running count. StopAll is sent only when the call
            // returns true.
            if (ArmedButton(ref dbgStopArmed, "Stop all matches", "Really stop " + s.RunningEvents + "?"))
            {
                networkHandler.SendAdminAction(AdminAction.StopAll, null, 0, BotMatchMode.Play);
                networkHandler.RequestScheduleState();
                LogAction(true, "> stop all matches");
            }
            ImGui.EndDisabled();
        }

        // Every event with its switch and whether it could start now (the list is requested when the panel opens).
        void DrawEventsTab()
        {
            // Shows the admin event list as a four-column table, with a switch per event and the
            // server's readiness verdict.
            SectionHeader("Events", "events", () => networkHandler.RequestAdminEventList(),
                "A switched-off event is not started by the scheduler or a queue.");
            var events = networkHandler.AdminEventList.Value?.Events;
            if (events == null || events.Length == 0)
            {
                EmptyState("Event list not loaded.", "Press Refresh above.");
                return;
            }
            // When BeginTable returns false, EndTable must not be called, so the method returns
            // here instead of falling through.
            if (!ImGui.BeginTable("##events", 4, ImGuiTableFlags.RowBg | ImGuiTableFlags.Borders | ImGuiTableFlags.SizingFixedFit)) return;
            ImGui.TableSetupColumn("Event");
            ImGui.TableSetupColumn("Category");
            ImGui.TableSetupColumn("On");
            ImGui.TableSetupColumn("Can start");
            ImGui.TableHeadersRow();
            foreach (var ev in events)
            {
                ImGui.TableNextRow();
                ImGui.TableSetColumnIndex(0);
                ImGui.TextUnformatted(ev.Code);
                ImGui.TableSetColumnIndex(1);
                ImGui.TextUnformatted(ev.Category ?? "");
                ImGui.TableSetColumnIndex(2);
                bool on = ev.Enabled;
                // The "##on" plus code suffix gives each row's checkbox its own hidden ImGui id.
                // The message is a toggle rather than a new value, and the tick is drawn from
                // ev.Enabled, so it shows the change only once the list is updated.
                if (ImGui.Checkbox("##on" + ev.Code, ref on))
                {
                    networkHandler.SendToggleEventEnabled(ev.Code);
                    LogAction(true, "> " + ev.Code + (on ? " switched on" : " switched off"));
                }
                ImGui.TableSetColumnIndex(3);
                // Only Ready is shown in the OK colour. Any other readiness gets the warning
                // colour, with ": " and the detail added after it when a detail is present.
                ImGui.TextColored(ev.Readiness == EventReadiness.Ready ? ColOk : ColWarn,
                    ev.Readiness + (string.IsNullOrEmpty(ev.ReadinessDetail) ? "" : ": " + ev.ReadinessDetail));
            }
            ImGui.EndTable();
        }

        // =====================================================================
        // Reward & Entry-Fee Editor
        // =====================================================================

        static string Ordinal(int n) => GuiItemUtil.Ordinal(n);

        // Shown where a reward set is left empty, naming the server default it
        // falls back to.
        void DrawInheritedItemNote(string code, int qty)
        {
            // A blank code or a quantity of 0 or less counts as "no default"; callers pass null
            // and 0 when the limits snapshot is missing, which lands here.
            if (string.IsNullOrWhiteSpace(code) || qty <= 0)
            {
                ImGui.TextColored(RwDim, "Empty and no server default set - this event pays nothing here.");
                return;
            }
            DrawItemIcon(code, 22f);
            ImGui.SameLine();
            ImGui.TextColored(RwDim, $"Empty -> falls back to the server default: {code} x{qty}");
        }

        // A tri-state override: inherit / on / off, with the global value shown too
        // so "on" versus "the global is already on" is not ambiguous.
        void TriOverride(string label, string id, ref int value, bool? globalValue, string help)
        {
            // value indexes TriLabels, and the code treats index 0 as inherit and any other index
            // as an override.
            ImGui.SetNextItemWidth(110f);
            ImGui.Combo(label + "##" + id, ref value, TriLabels, TriLabels.Length);
            HelpMarker(help);
            ImGui.SameLine();
            if (value == 0)
            {
                // A null globalValue means the global value is unknown, so only "follows the
                // global setting" is shown instead of on or off.
                ImGui.TextColored(RwDim, globalValue == null ? "-> follows the global setting"
                    : "-> global: " + (globalValue.Value ? "on" : "off"));
            }
            else
            {
                ImGui.TextColored(ColWarn, "-> overrides the global setting");
            }
        }

        /// <summary>
        /// Fills the editor buffers from a received config, and sets rewardLoadedFor, which
        /// DrawRewardsTab checks before drawing the editor. A null message is ignored and leaves
        /// the buffers and rewardLoadedFor as they were.
        /// </summary>
        void LoadRewardEditor(EventRewardConfigMsg m)
        {
            if (m == null)
                return;

            rewardLoadedFor = m.EventCode;
            // CopyInto replaces the contents of the existing lists, so any edits still in the
            // buffers for another event are discarded.
            CopyInto(rwWinner, ItemSetUtil.Parse(m.WinnerItems));
            CopyInto(rwParticipation, ItemSetUtil.Parse(m.ParticipationItems));
            CopyInto(rwFee, ItemSetUtil.Parse(m.EntryFeeItems));

            rwTiers = new List<List<RewardItem>>();
            // Tiers are sorted by Place and then stored by position, so gaps disappear: places 1
            // and 3 load as two tiers and are saved back as places 1 and 2.
            if (m.Placement != null)
                foreach (var t in m.Placement.OrderBy(static t => t.Place))
                    rwTiers.Add(ItemSetUtil.Parse(t.Items));

            rwParticipationMode = m.Participation;
            rwRateCapExempt = m.RateCapExempt;
            rwSeparateCap = m.SeparateRewardCap;
            rwRake = m.EntryFeeRake;
            // A negative MinMatchSeconds means "inherit": -1 gives inherit true and a field of 0,
            // while 45 gives inherit false and 45.
            rwMinMatchInherit = m.MinMatchSeconds < 0;
            rwMinMatch = m.MinMatchSeconds < 0 ? 0 : m.MinMatchSeconds;
        }

        /// <summary>
        /// Clears dst and refills it in place, so the field keeps pointing to the same list
        /// instance instead of taking the parsed one.
        /// </summary>
        static void CopyInto(List<RewardItem> dst, List<RewardItem> src)
        {
            dst.Clear();
            dst.AddRange(src);
        }

        /// <summary>
        /// Per-event reward editor: pick an event, wait for its config to load, edit the winner,
        /// participation, fee, anti-abuse and placement settings, then save. The server-wide
        /// defaults are drawn at the end.
        /// </summary>
        void DrawRewardsTab()
        {
            Heading("Reward & Entry-Fee Editor");
            ImGui.TextDisabled("Per-event payouts. Changes are saved back to the event's JSON in ModConfig.");
            ImGui.TextDisabled("Fields left on 'inherit' follow the global values in the Limits sub-tab.");
            ImGui.Spacing();

            // -- event selector --
            var events = networkHandler.AdminEventList.Value?.Events;
            // When the event list is not loaded, an empty array takes its place, which leads to
            // the "No events loaded." branch.
            var codes = events != null ? events.Select(static e => e.Code).ToArray() : Array.Empty<string>();

            if (codes.Length == 0)
            {
                ImGui.TextColored(RwDim, "No events loaded.");
                if (ImGui.SmallButton("Refresh##rwev")) networkHandler.RequestAdminEventList();
                return;
            }

            if (string.IsNullOrEmpty(rewardEventCode))
                rewardEventCode = codes[0];

            // A stored code that has left the list falls back to the first event, the same way the
            // debug event selector does.
            int sel = Array.IndexOf(codes, rewardEventCode);
            if (sel < 0) sel = 0;
            rewardEventCode = codes[sel];

            ImGui.SetNextItemWidth(180f);
            if (ImGui.Combo("Event##rwsel", ref sel, codes, codes.Length))
                rewardEventCode = codes[sel];
            ImGui.SameLine();
            // Clearing rewardRequested makes the check below send the request again on this same
            // frame.
            if (ImGui.SmallButton("Reload##rw")) rewardRequested = null;

            // The config is requested once for each change of selection, not on every frame,
            // because rewardRequested remembers the last code asked for.
            if (rewardEventCode != rewardRequested)
            {
                networkHandler.SendRequestEventRewardConfig(rewardEventCode);
                rewardRequested = rewardEventCode;
            }

            // Until a config for the selected code arrives, only the loading line is drawn, so
            // buffers that still belong to the previous event can't be edited or saved under the
            // new code.
            if (rewardLoadedFor != rewardEventCode)
            {
                ImGui.Spacing();
                ImGui.TextColored(RwDim, "Loading config for '" + rewardEventCode + "'...");
                return;
            }

            ImGui.Separator();

            // limits can be null, so every use below goes through a null-conditional or falls back
            // to a neutral value.
            var limits = networkHandler.RewardLimits.Value;

            // -- winner reward --
            ImGui.TextColored(RwGold, "Winner reward");
            ImGui.TextDisabled("Given to everyone on the winning side.");
            DrawItemListEditor("rwwin", rwWinner);
            if (rwWinner.Count == 0)
                DrawInheritedItemNote(limits?.WinnerItemCode, limits?.WinnerQuantity ?? 0);

            ImGui.Spacing();

            // -- participation --
            ImGui.TextColored(RwGold, "Participation reward");
            ImGui.TextDisabled("Given to players who did NOT win, just for taking part.");
            // Passing limits?.Participation lets the override show whether the server default is
            // on or off, or show nothing definite while limits are unloaded.
            TriOverride("Pay it", "rwpm", ref rwParticipationMode, limits?.Participation,
                "inherit - use the server-wide setting from the Limits sub-tab.\n" +
                "on - always pay it here, even if the server default is off.\n" +
                "off - never pay it here, even if the server default is on.\n\n" +
                "'off' is a decision that sticks: change the global setting later and this " +
                "event keeps ignoring it. 'inherit' would follow it.");
            DrawItemListEditor("rwpart", rwParticipation);
            if (rwParticipation.Count == 0)
                DrawInheritedItemNote(limits?.ParticipationItemCode, limits?.ParticipationQuantity ?? 0);

            ImGui.Spacing();

            // -- entry fee --
            ImGui.TextColored(RwGold, "Entry fee");
            ImGui.TextDisabled("Charged when a player queues. All stakes form a pot paid to the winner(s).");
            DrawItemListEditor("rwfee", rwFee);

            ImGui.SetNextItemWidth(80f);
            ImGui.InputInt("Rake %##rwrake", ref rwRake, 0);
            // The clamp runs after the input on every frame, so a typed value such as 150 becomes
            // 100 and -5 becomes 0.
            rwRake = Math.Clamp(rwRake, 0, 100);
            HelpMarker("Share of the pot destroyed before payout.\n" +
                       "0 = the winner takes the whole pot.\n" +
                       "100 = the entire pot is burned (a pure entry barrier, the normal reward still applies).");
            ImGui.SameLine();
            ImGui.TextColored(RwDim, rwFee.Count == 0
                ? "no fee set - this event is free to enter"
                : (rwRake == 0 ? "winner takes the whole pot" : "winners split " + (100 - rwRake) + "%% of the pot"));

            ImGui.Spacing();

            // -- anti-abuse --
            ImGui.TextColored(RwGold, "Anti-abuse");
            ImGui.Checkbox("Use global minimum match length", ref rwMinMatchInherit);
            HelpMarker("Matches shorter than this pay no winner reward (participation still applies).\n" +
                       "Stops two players from queueing, instantly conceding, and farming the payout.");
            if (rwMinMatchInherit)
            {
                ImGui.SameLine();
                ImGui.TextColored(RwDim, limits != null
                    ? ("-> global: " + (limits.MinMatchSeconds > 0 ? limits.MinMatchSeconds + "s" : "no minimum"))
                    : "-> follows the global setting");
            }
            else
            {
                ImGui.SameLine();
                ImGui.SetNextItemWidth(80f);
                ImGui.InputInt("seconds##rwmm", ref rwMinMatch, 0);
                // Negative entries are pulled up to 0, and an explicit 0 is saved as "no minimum"
                // for this event rather than as inherit.
                rwMinMatch = Math.Max(0, rwMinMatch);
                ImGui.SameLine();
                ImGui.TextColored(ColWarn, rwMinMatch == 0 ? "-> no minimum for this event" : "-> overrides the global setting");
            }

            // A constant false is passed as the global value, so "inherit" here shows "global:
            // off".
            TriOverride("Ignore the reward rate-cap", "rwrce", ref rwRateCapExempt, false,
                "The rate-cap limits how often one player can be paid for winning.\n" +
                "on - this event always pays, no matter how often they win it (use for tournaments).\n" +
                "off / inherit - the cap applies.");
            TriOverride("Own rate-cap budget", "rwsc", ref rwSeparateCap, limits?.RateCapPerEvent,
                "on - wins here count against a budget of their own.\n" +
                "off / inherit - they share one budget with every other event.\n\n" +
                "Give a busy event its own budget so winning it does not exhaust the player's allowance everywhere else.");

            ImGui.Spacing();

            // -- placement --
            ImGui.TextColored(RwGold, "Rewards by place (optional)");
            if (rwTiers.Count > 0)
            {
                ImGui.TextColored(ColWarn, "Set: the Winner reward above is IGNORED for this event.");
                ImGui.TextDisabled("Remove every place below to go back to using it.");
            }
            else
            {
                ImGui.TextDisabled("Leave empty to pay the flat Winner reward above.");
                ImGui.TextDisabled("Add places to pay 1st/2nd/3rd differently - that replaces it.");
            }
            // The tier to remove is only recorded during the loop and removed afterwards, so
            // indices stay valid while the tiers are drawn; at most one tier is removed per frame.
            int removeTier = -1;
            for (int t = 0; t < rwTiers.Count; t++)
            {
                // The per-tier id scope keeps each tier's "remove" button and inner list controls
                // distinct from the other tiers'.
                ImGui.PushID("tier" + t);
                ImGui.TextColored(RwGold, Ordinal(t + 1) + " place");
                ImGui.SameLine();
                if (StopSmallButton("remove")) removeTier = t;
                DrawItemListEditor("rwt" + t, rwTiers[t]);
                ImGui.PopID();
            }
            if (removeTier >= 0) rwTiers.RemoveAt(removeTier);

            // The label names the place the new tier will fill, for example "+ Add place 3rd" when
            // two tiers exist.
            if (GoSmallButton("+ Add place " + Ordinal(rwTiers.Count + 1)))
                rwTiers.Add(new List<RewardItem>());
            HelpMarker("Needs an event that produces a finishing order " +
                       "(FFA by kills, Parkour by time, Spleef by elimination order, team modes by team score).\n" +
                       "Modes that cannot be ranked fall back to the flat Winner reward.");

            ImGui.Spacing();
            ImGui.Separator();
            // Saving sends only the current buffers for rewardEventCode; the defaults below have
            // their own save.
            if (GoButton("Save", new Vector2(120f, 0)))
                SaveRewardConfig();
            ImGui.SameLine();
            ImGui.TextColored(RwDim, "saves '" + rewardEventCode + "' only");

            // Server-wide defaults live in the same tab: the fields above explicitly
            // say "follows the global setting", so that setting should be reachable
            // from here rather than only through a second, unrelated tab.
            DrawServerDefaultsSection();
        }

        // =====================================================================
        // Limits (server defaults)
        // =====================================================================

        // Server-wide fallback rewards, nested inside the Reward & Entry-Fee Editor
        // because the fields above point at them when they "follow the global setting".
        void DrawServerDefaultsSection()
        {
            ImGui.Spacing();
            ImGui.Separator();
            Heading("Server default reward");
            ImGui.TextColored(ColWarn, "Applies to EVERY event that leaves the matching set empty.");
            ImGui.TextDisabled("One item each. For multi-item payouts, fill the per-event sets above.");
            ImGui.Spacing();

            if (!limitsLoaded)
            {
                ImGui.TextColored(RwDim, "Loading...");
                return;
            }

            ImGui.Checkbox("Pay a participation reward by default##lmp", ref lmParticipation);
            HelpMarker("Used by every event whose Participation is set to 'inherit'.");

            ImGui.Spacing();
            DrawDefaultItemRow("Winner", "lmw", ref lmWinnerCode, ref lmWinnerQty);
            DrawDefaultItemRow("Participation", "lmp2", ref lmPartCode, ref lmPartQty);

            ImGui.Spacing();
            if (GoButton("Save defaults", new Vector2(140f, 0)))
                SaveLimits();
            ImGui.SameLine();
            ImGui.TextColored(ColWarn, "affects all events");
        }

        /// <summary>
        /// Packs the editor buffers into one message. Placement is null when there are no tiers, so
        /// the flat winner reward applies, and each tier's Place is its index plus one.
        /// MinMatchSeconds goes out as -1 for inherit, otherwise as a value of at least 0.
        /// </summary>
        void SaveRewardConfig()
        {
            var msg = new EventRewardConfigMsg
            {
                EventCode = rewardEventCode,
                WinnerItems = ItemSetUtil.Pack(rwWinner),
                Placement = rwTiers.Count > 0
                    ? rwTiers.Select((t, i) => new RewardTierMsg { Place = i + 1, Items = ItemSetUtil.Pack(t) }).ToArray()
                    : null,
                Participation = rwParticipationMode,
                ParticipationItems = ItemSetUtil.Pack(rwParticipation),
                EntryFeeItems = ItemSetUtil.Pack(rwFee),
                EntryFeeRake = rwRake,
                MinMatchSeconds = rwMinMatchInherit ? -1 : Math.Max(0, rwMinMatch),
                RateCapExempt = rwRateCapExempt,
                SeparateRewardCap = rwSeparateCap
            };

            networkHandler.SendSaveEventRewardConfig(msg);
        }

        /// <summary>
        /// Edits one reward list in place. The id prefix scopes the buttons and table so several
        /// editors can share a frame; a table is drawn only when the list has items, otherwise
        /// "(empty)".
        /// </summary>
        void DrawItemListEditor(string id, List<RewardItem> items)
        {
            ImGui.PushID(id);

            if (ImGui.SmallButton("+ Hotbar")) AddInventoryTo(items, "hotbar");
            ImGui.SameLine();
            if (ImGui.SmallButton("Clear")) items.Clear();

            if (items.Count > 0 && ImGui.BeginTable("##il", 4, ImGuiTableFlags.Borders | ImGuiTableFlags.RowBg | ImGuiTableFlags.SizingFixedFit))
            {
                ImGui.TableSetupColumn("", ImGuiTableColumnFlags.WidthFixed, 30f);
                ImGui.TableSetupColumn("Item", ImGuiTableColumnFlags.WidthStretch);
                ImGui.TableSetupColumn("Qty", ImGuiTableColumnFlags.WidthFixed, 60f);
                ImGui.TableSetupColumn("", ImGuiTableColumnFlags.WidthFixed, 24f);

                int remove = -1;
                for (int i = 0; i < items.Count; i++)
                {
                    ImGui.TableNextRow(ImGuiTableRowFlags.None, 30f);
                    // The row index is pushed as an id so each row's "##q" field and "x" button
                    // stay distinct.
                    ImGui.PushID(i);

                    ImGui.TableSetColumnIndex(0);
                    DrawItemIcon(items[i].Code, 26f);

                    ImGui.TableSetColumnIndex(1);
                    ImGui.Text(items[i].Code ?? "");

                    ImGui.TableSetColumnIndex(2);
                    var q = items[i].Quantity;
                    ImGui.SetNextItemWidth(55f);
                    // Quantities typed below 1 are raised to 1. The assignment goes through
                    // items[i], so RewardItem is a reference type and the edit lands directly in
                    // the list.
                    if (ImGui.InputInt("##q", ref q, 0)) items[i].Quantity = Math.Max(1, q);

                    ImGui.TableSetColumnIndex(3);
                    if (ImGui.SmallButton("x")) remove = i;

                    ImGui.PopID();
                }

                // Removal waits until after the rows are drawn so the loop's indices stay valid;
                // only one row goes per frame.
                if (remove >= 0) items.RemoveAt(remove);

                ImGui.EndTable();
            }
            else if (items.Count == 0)
            {
                ImGui.TextColored(RwDim, "(empty)");
            }

            ImGui.PopID();
        }

        /// <summary>
        /// Adds what the named inventory holds to the list, merging by item code: with 5 of an item
        /// in the hotbar and 3 already listed, the entry becomes 8, and repeated codes within the
        /// inventory also add up into one entry.
        /// </summary>
        void AddInventoryTo(List<RewardItem> items, string inventoryClassName = "hotbar")
        {
            foreach (var (code, qty) in GuiItemUtil.ReadInventory(capi, inventoryClassName))
            {
                var match = items.FirstOrDefault(x => x.Code == code);
                if (match != null)
                    match.Quantity += qty;
                else
                    items.Add(new RewardItem { Code = code, Quantity = qty });
            }
        }
    }
}
