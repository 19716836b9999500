/*
 * Lets an admin view and edit the server-wide reward rate-cap and anti-throw limits in an ImGui
 * tab. LoadLimitsEditor copies a RewardLimitsMsg into the lm* fields and sets limitsLoaded.
 * DrawLimitsTab edits those fields each frame, clamping them as it goes, and SaveLimits sends them
 * back as a new message. DrawDefaultItemRow edits an item code and quantity passed by reference.
 */
using System;
using System.Numerics;
using lanlara.src.Network;
using ImGuiNET;
using Vintagestory.API.Client;

namespace lanlara.src.Gui
{
    public partial class AdminPanelDialog
    {
        // ---- Reward & anti-farm limits --------------------------------------------

        private void LoadLimitsEditor(RewardLimitsMsg m)
        {
            // A null message changes nothing, so limitsLoaded stays as it was and the tab keeps
            // showing Loading... if no limits have arrived yet.
            if (m == null) return;
            lmRateBurst = m.RateCapBurst;
            lmRateRefillHours = (float)m.RateCapRefillHours;
            lmRatePerEvent = m.RateCapPerEvent;
            lmMinMatch = m.MinMatchSeconds;
            lmRefundVoid = m.RefundForfeitOnVoid;
            lmParticipation = m.Participation;
            // Null codes become empty strings, so InputText and the IsNullOrWhiteSpace checks
            // always get a non-null string.
            lmWinnerCode = m.WinnerItemCode ?? "";
            lmWinnerQty = m.WinnerQuantity;
            lmPartCode = m.ParticipationItemCode ?? "";
            lmPartQty = m.ParticipationQuantity;
            // Setting this flag is the only way DrawLimitsTab gets past its loading gate.
            limitsLoaded = true;
        }

        private void DrawLimitsTab()
        {
            Heading("Reward & Anti-Farm Limits");
            ImGui.SameLine();
            // Reload only sends a request, and the fields change only once LoadLimitsEditor runs
            // again.
            if (ImGui.SmallButton("Reload##lm")) networkHandler.SendRequestRewardLimits();
            ImGui.TextDisabled("How often and how easily rewards can be earned, server-wide. An event follows");
            ImGui.TextDisabled("these unless it overrides them on the Rewards tab - that is what 'inherit' means.");
            ImGui.Spacing();

            // Drawing stops here so the inputs cannot edit the initial field values before server
            // values arrive, since Save would send those.
            if (!limitsLoaded) { ImGui.TextColored(RwDim, "Loading..."); return; }

            ImGui.Separator();
            Heading("Reward rate-cap (anti-farm)");
            ImGui.TextDisabled("Caps how many rewards one player can collect before having to wait.");
            ImGui.SetNextItemWidth(130);
            ImGui.InputInt("Burst (0 = off)##lmb", ref lmRateBurst);
            HelpMarker("How many rewards a player may collect back-to-back before the refill timer gates them.");
            // The clamp runs right after the input each frame, so typing -3 snaps back to 0,
            // meaning off.
            lmRateBurst = Math.Max(0, lmRateBurst);
            ImGui.SetNextItemWidth(130);
            ImGui.InputFloat("Refill hours / slot##lmr", ref lmRateRefillHours);
            HelpMarker("How long it takes to earn back one slot of that burst.");
            // Zero or a negative value becomes 0.01 hours, which is 36 seconds per refilled slot.
            if (lmRateRefillHours < 0.01f) lmRateRefillHours = 0.01f;
            ImGui.Checkbox("Separate bucket per (player, event)##lmpe", ref lmRatePerEvent);
            HelpMarker("On: farming one event does not eat the allowance for the others.");

            ImGui.Spacing();
            Heading("Anti-throw / wager");
            ImGui.TextDisabled("Stops two players trading wins in instant matches.");
            ImGui.SetNextItemWidth(130);
            ImGui.InputInt("Min match seconds (0 = off)##lmm", ref lmMinMatch);
            lmMinMatch = Math.Max(0, lmMinMatch);
            ImGui.Checkbox("Refund a forfeited stake when the match ends void##lmrf", ref lmRefundVoid);

            ImGui.Spacing();
            ImGui.TextDisabled("The fallback reward itself lives on the Rewards tab, next to the per-event sets");
            ImGui.TextDisabled("it stands in for.");

            ImGui.Spacing(); ImGui.Separator();
            // Save sends every lm* field, including the participation and reward-item fields this
            // tab does not draw, so those go out as they are currently held.
            if (GoButton("Save", new Vector2(120, 0))) SaveLimits();
        }

        /// <summary>
        /// PushID scopes the fixed labels such as Qty##q, so several rows can share them without
        /// ImGui ID clashes.
        /// </summary>
        private void DrawDefaultItemRow(string label, string id, ref string code, ref int qty)
        {
            ImGui.PushID(id);
            DrawItemIcon(code, 26);
            ImGui.SameLine();
            ImGui.TextColored(RwGold, label);
            ImGui.SameLine(140);
            if (GoSmallButton("Use held item"))
            {
                if (GuiItemUtil.TryReadHeldItem(capi, out string c, out int q))
                {
                    code = c;
                    // A held stack size of 0 or less is stored as 1.
                    qty = Math.Max(1, q);
                }
                else LogAction(false, "> hold the item you want as the default first");
            }
            if (ImGui.IsItemHovered())
                ImGui.SetTooltip("Takes whatever you are holding, with its stack size as the quantity.");
            ImGui.SameLine();
            ImGui.SetNextItemWidth(70);
            ImGui.InputInt("Qty##q", ref qty, 0);
            // Zero is allowed here and is reported below as giving nothing.
            qty = Math.Max(0, qty);
            ImGui.SameLine();
            // The status checks run in order: an empty code first, then a code that does not
            // resolve, then a zero quantity, and otherwise the code itself.
            if (string.IsNullOrWhiteSpace(code)) ImGui.TextColored(RwDim, "(none)");
            else if (GuiItemUtil.Resolve(capi, code, 1) == null) ImGui.TextColored(ColBad, "unknown item");
            else if (qty <= 0) ImGui.TextColored(ColWarn, "qty 0 - nothing given");
            else ImGui.TextColored(RwDim, code);

            if (ImGui.TreeNode("edit code by hand##raw"))
            {
                ImGui.SetNextItemWidth(260);
                // Hand edits are limited to 128 characters, and the status above updates on the
                // next frame.
                ImGui.InputText("##c", ref code, 128);
                ImGui.TreePop();
            }
            ImGui.PopID();
        }

        private void SaveLimits()
        {
            networkHandler.SendSaveRewardLimits(new RewardLimitsMsg
            {
                RateCapBurst = lmRateBurst,
                RateCapRefillHours = lmRateRefillHours,
                RateCapPerEvent = lmRatePerEvent,
                MinMatchSeconds = lmMinMatch,
                RefundForfeitOnVoid = lmRefundVoid,
                Participation = lmParticipation,
                WinnerItemCode = lmWinnerCode,
                WinnerQuantity = lmWinnerQty,
                ParticipationItemCode = lmPartCode,
                ParticipationQuantity = lmPartQty
            });
        }
    }
}
