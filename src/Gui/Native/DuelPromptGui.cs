/*
 * Shows a pop-up for an incoming duel challenge and keeps it in step with the network handler's
 * pending duel. The constructor subscribes a handler that either clears and closes the dialog when
 * no prompt remains, or stores the prompt, restarts the countdown clock, rebuilds the layout and
 * opens. Accept, decline and the title-bar close each send an answer, clear the request and close.
 * Each rendered frame refreshes the countdown text and closes the dialog once the timeout has
 * passed.
 */
using System;
using lanlara.src.EventManagers.events;
using lanlara.src.Gui.Util;
using lanlara.src.Network;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace lanlara.src.Gui.Native
{
    /// <summary>
    /// The "you've been challenged" pop-up. One instance per client, opened whenever a
    /// duel prompt arrives; it closes itself once the network handler no longer holds
    /// one, or once the countdown has run out.
    /// </summary>
    public class DuelPromptGui : GuiDialog
    {
        private readonly ClientNetworkHandler networkHandler;
        /// <summary>
        /// Kept in a field so that Dispose can unsubscribe this same delegate instance.
        /// </summary>
        private readonly Action onChanged;

        private DuelPromptMsg request;
        /// <summary>
        /// Client time in seconds at which the current prompt was received; Remaining counts down
        /// from here.
        /// </summary>
        private double shownAt;

        private const double Width = 420d;

        public DuelPromptGui(ICoreClientAPI capi, ClientNetworkHandler networkHandler) : base(capi)
        {
            this.networkHandler = networkHandler;

            onChanged = () =>
            {
                var prompt = networkHandler.PendingDuel;

                if (prompt == null)
                {
                    request = null;
                    if (IsOpened()) TryClose();
                    return;
                }

                // A prompt with the same challenge id still re-composes and resets the timer
                // below, but it does not replay the bell.
                var isNew = request == null || request.ChallengeId != prompt.ChallengeId;
                request = prompt;
                shownAt = capi.ElapsedMilliseconds / 1000d;
                // Compose reads request, so it must run after the assignment above.
                Compose();

                if (!IsOpened()) TryOpen();
                if (isNew) capi.Gui.PlaySound("effect/receptionbell", false, 1f);
            };

            networkHandler.OnDuelPromptChanged += onChanged;
        }

        public override void Dispose()
        {
            base.Dispose();
            // Without this, the handler would keep firing into a disposed dialog.
            networkHandler.OnDuelPromptChanged -= onChanged;
        }

        /// <summary>No toggle hotkey: the dialog only opens when a prompt arrives.</summary>
        public override string ToggleKeyCombinationCode => null;

        private void Compose()
        {
            ElementBounds titleBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            titleBounds.BothSizing = ElementSizing.FitToChildren;

            var bgBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);

            GuiComposer composer = capi.Gui
                .CreateCompo("lanlara-duelprompt", bgBounds)
                .AddShadedDialogBG(titleBounds)
                .AddDialogTitleBar(
                    Lang.Get("lanlara:gui-duel-title", request.ChallengerName),
                    OnDismiss)
                .BeginChildElements(titleBounds);

            // Running vertical cursor: each optional row advances it by its height plus a 5-unit
            // gap. With all three optional rows shown, y goes 14, 70, 100, 130, 160, so the
            // countdown sits at 160 and the buttons at 194.
            double y = 14d;

            composer.AddStaticText(BodyText(), CairoFont.WhiteSmallishText(),
                ElementBounds.Fixed(0, y, Width, 50), null);
            y += 56d;

            int totalMatches = request.YourWinsVsChallenger + request.ChallengerWinsVsYou + request.DrawsVsChallenger;
            // The row is hidden when wins, losses and draws are all zero.
            if (totalMatches > 0)
            {
                composer.AddStaticText(
                    Lang.Get("lanlara:gui-duel-headtohead", request.YourWinsVsChallenger, request.ChallengerWinsVsYou, request.DrawsVsChallenger),
                    CairoFont.WhiteSmallishText().WithColor(Palette.Info),
                    ElementBounds.Fixed(0, y, Width, 25), null);
                y += 30d;
            }

            string terms = EventMutators.Describe(request.Mutators);
            // A null description means there are no terms, so no row is added.
            if (terms != null)
            {
                composer.AddStaticText(Lang.Get("lanlara:gui-duel-terms", terms),
                    CairoFont.WhiteSmallishText().WithColor(Palette.Live),
                    ElementBounds.Fixed(0, y, Width, 25), null);
                y += 30d;
            }

            if (!string.IsNullOrEmpty(request.WagerItems))
            {
                composer.AddStaticText(Lang.Get("lanlara:gui-duel-wager", GuiItemUtil.DescribePacked(capi, request.WagerItems)),
                    CairoFont.WhiteSmallishText().WithColor(Palette.Title),
                    ElementBounds.Fixed(0, y, Width, 25), null);
                y += 30d;
            }

            // The "countdown" key lets OnRenderGUI update this text each frame without
            // re-composing.
            composer.AddDynamicText(CountdownText(), CairoFont.WhiteSmallishText().WithColor(GuiStyle.ErrorTextColor),
                ElementBounds.Fixed(0, y, Width, 25), "countdown");
            y += 34d;

            composer
                .AddSmallButton(Lang.Get("lanlara:gui-duel-accept"), OnAccept,
                    ElementBounds.Fixed(EnumDialogArea.LeftFixed, 0, y, 0, 0).WithFixedPadding(12, 4))
                .AddSmallButton(Lang.Get("lanlara:gui-duel-decline"), OnDecline,
                    ElementBounds.Fixed(EnumDialogArea.LeftFixed, 170, y, 0, 0).WithFixedPadding(12, 4));

            SingleComposer = composer.EndChildElements().Compose();
        }

        private string BodyText()
        {
            // A null event code becomes an empty string before upper-casing.
            string code = (request.EventCode ?? "").ToUpperInvariant();

            // A side size of 0 or 1 uses the one-on-one text, and anything larger uses the team
            // text.
            return request.SideSize <= 1
                ? Lang.Get("lanlara:gui-duel-body", request.ChallengerName, code)
                : Lang.Get("lanlara:gui-duel-body-team", request.ChallengerName, request.SideSize, code);
        }

        private bool OnAccept()
        {
            networkHandler.SendDuelAnswer(true);
            // Clearing request stops the per-frame countdown updates and the timeout check in
            // OnRenderGUI.
            request = null;
            TryClose();
            return true;
        }

        private bool OnDecline()
        {
            networkHandler.SendDuelAnswer(false);
            request = null;
            TryClose();
            return true;
        }

        private void OnDismiss()
        {
            // Closing through the title bar counts as a decline.
            networkHandler.SendDuelAnswer(false);
            request = null;
            TryClose();
        }

        public override void OnRenderGUI(float deltaTime)
        {
            base.OnRenderGUI(deltaTime);
            if (request == null) return;

            // With TimeoutSeconds 30, the dialog closes 30.5 seconds after shownAt. This path
            // sends no answer.
            if (Remaining() <= -0.5f)
            {
                TryClose();
                return;
            }

            GuiComposer compo = SingleComposer;
            if (compo == null) return;

            GuiElementDynamicText countdown = compo.GetDynamicText("countdown");
            // The null check covers a composer that lacks the keyed element.
            countdown?.SetNewText(CountdownText(), false, false, false);
        }

        private float Remaining()
        {
            // The result goes negative once the timeout has passed.
            return request.TimeoutSeconds - (float)(capi.ElapsedMilliseconds / 1000d - shownAt);
        }

        private string CountdownText()
        {
            // The cast truncates toward zero and the clamp keeps it from going negative. For
            // example, 12.7 seconds shows 12, and -0.3 shows 0.
            int seconds = Math.Max(0, (int)Remaining());
            return Lang.Get("lanlara:gui-duel-countdown", seconds);
        }
    }
}
