// Stand-in for the game: the client API, input, renderers and the dialog toolkit, as the mod calls them.
using System;
using System.Collections.Generic;
using ImGuiNET;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        IClientEventAPI Event { get; }
        IClientNetworkAPI Network { get; }
        IGuiAPI Gui { get; }
        IInputAPI Input { get; }
        IRenderAPI Render { get; }
        ITextureAtlasAPI ItemTextureAtlas { get; }
        ITextureAtlasAPI BlockTextureAtlas { get; }
        long ElapsedMilliseconds { get; }
    }

    /// <summary>Where a collectible's texture sits in an atlas texture, in 0..1 coordinates.</summary>
    public class TextureAtlasPosition
    {
        public int atlasTextureId;
        public float x1, y1, x2, y2;
    }

    public interface ITextureAtlasAPI
    {
        TextureAtlasPosition GetPosition(Item item, string textureName = null, bool returnNullWhenMissing = false);
        TextureAtlasPosition GetPosition(Block block, string textureName, bool returnNullWhenMissing = false);
    }

    public interface IClientPlayer : IPlayer { }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
    }

    public enum EnumRenderStage { Ortho = 10 }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public interface IClientEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
        event KeyEventDelegate KeyDown;
        event KeyEventDelegate KeyUp;
    }

    public class KeyEvent
    {
        public int KeyCode;
        public char KeyChar;
        /// <summary>Set by a handler that consumed the key, so the game does not act on it.</summary>
        public bool Handled;
    }

    public delegate void KeyEventDelegate(KeyEvent e);

    /// <summary>What the game's renderer offers the mod: the frame size, textures, and drawing
    /// the ImGui draw data a mod built this frame.</summary>
    public interface IRenderAPI
    {
        int FrameWidth { get; }
        int FrameHeight { get; }
        /// <summary>Uploads RGBA pixels as a texture; returns its id.</summary>
        int LoadRgbaTexture(IntPtr pixels, int width, int height);
        void RenderImGuiDrawData(ImDrawDataPtr drawData);
    }

    public delegate void NetworkServerMessageHandler<T>(T packet);

    public interface IClientNetworkChannel : INetworkChannel
    {
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }

    public interface IClientNetworkAPI
    {
        IClientNetworkChannel RegisterChannel(string channelName);
        IClientNetworkChannel GetChannel(string channelName);
    }

    public enum GlKeys { Escape = 1, F7 = 16, Left = 47, Right = 48, Enter = 49, Tab = 52, BackSpace = 53, Delete = 55 }

    public enum HotkeyType { GUIOrOtherControls }

    public class KeyCombination
    {
        public int KeyCode;
    }

    public interface IInputAPI
    {
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.GUIOrOtherControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
        int MouseX { get; }
        int MouseY { get; }
        MouseButtonState MouseButton { get; }
    }

    public class MouseButtonState
    {
        public bool Left, Middle, Right;
    }

    public interface IGuiAPI
    {
        List<GuiDialog> OpenedGuis { get; }
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        void PlaySound(string soundname, bool randomizePitch = false, float volume = 1f);
    }

    public abstract class EntityRenderer { }

    // ---- the vanilla dialog toolkit: elements are kept as data the host can read and click ----

    public abstract class GuiDialog : IDisposable
    {
        protected ICoreClientAPI capi;
        public GuiComposer SingleComposer { get; set; }

        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public abstract string ToggleKeyCombinationCode { get; }
        public virtual bool IsOpened() => capi.Gui.OpenedGuis.Contains(this);

        public virtual bool TryOpen()
        {
            if (!IsOpened()) capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened();
            return true;
        }

        public virtual bool TryClose()
        {
            capi.Gui.OpenedGuis.Remove(this);
            OnGuiClosed();
            return true;
        }

        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
        public virtual void OnRenderGUI(float deltaTime) { }
        public virtual void Dispose() { }
    }

    public enum ElementSizing { Fixed, Percentual, FitToChildren }

    public enum EnumDialogArea { LeftFixed = 4, CenterMiddle = 6 }

    public enum EnumButtonStyle { None, MainMenu, Normal, Small }

    public class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight, fixedPaddingX, fixedPaddingY;
        public EnumDialogArea Alignment;
        public ElementSizing BothSizing { get; set; }

        public static ElementBounds Fill => new ElementBounds { BothSizing = ElementSizing.Percentual };
        public static ElementBounds Fixed(double x, double y, double width, double height) => new ElementBounds { fixedX = x, fixedY = y, fixedWidth = width, fixedHeight = height };
        public static ElementBounds Fixed(EnumDialogArea alignment, double x, double y, double width, double height) => new ElementBounds { Alignment = alignment, fixedX = x, fixedY = y, fixedWidth = width, fixedHeight = height };
        public ElementBounds WithFixedPadding(double padding) => WithFixedPadding(padding, padding);
        public ElementBounds WithFixedPadding(double x, double y) { fixedPaddingX = x; fixedPaddingY = y; return this; }
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
    }

    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new ElementBounds { BothSizing = ElementSizing.FitToChildren };
    }

    public static class GuiStyle
    {
        public static double ElementToDialogPadding = 20;
        public static double[] ErrorTextColor = { 1, 0.4, 0.4, 1 };
    }

    public class CairoFont
    {
        public double[] Color = { 1, 1, 1, 1 };

        public static CairoFont WhiteSmallishText() => new CairoFont();
        public CairoFont WithColor(double[] color) { Color = color; return this; }
    }

    public class GuiElement
    {
        public ElementBounds Bounds;
        public string Key;
    }

    public class GuiElementStaticText : GuiElement
    {
        public string Text;
    }

    public class GuiElementDynamicText : GuiElement
    {
        public string Text;
        /// <summary>
        /// Only replaces Text and ignores all three flags, where the game redraws the element and
        /// can adjust its height to the new text.
        /// </summary>
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) => Text = text;
    }

    public class GuiElementTextButton : GuiElement
    {
        public string Text;
        public ActionConsumable OnClick;
    }

    public class GuiComposer
    {
        public string DialogName;
        public ElementBounds Bounds;
        public string Title;
        public Action OnTitleBarClose;
        public readonly List<GuiElement> Elements = new List<GuiElement>();
        public bool Composed;

        public GuiComposer(string dialogName, ElementBounds bounds) { DialogName = dialogName; Bounds = bounds; }

        /// <summary>
        /// Adds nothing to Elements, so the dialog has no background element here; in the game this
        /// call adds the shaded background element to the composer.
        /// </summary>
        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f) => this;
        /// <summary>
        /// Stores only the title and the close action: the font, bounds and key are ignored, and no
        /// title bar element joins Elements, unlike the game, which adds one with a close button.
        /// </summary>
        public GuiComposer AddDialogTitleBar(string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null, string key = null)
        {
            Title = text;
            OnTitleBarClose = onClose;
            return this;
        }
        /// <summary>
        /// Child bounds are not nested here, since both calls return the composer unchanged; in the
        /// game, elements added between them are placed inside the given parent bounds.
        /// </summary>
        public GuiComposer BeginChildElements(ElementBounds bounds) => this;
        public GuiComposer EndChildElements() => this;
        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds, string key = null) => Add(new GuiElementStaticText { Text = text, Bounds = bounds, Key = key });
        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null) => Add(new GuiElementDynamicText { Text = text, Bounds = bounds, Key = key });
        public GuiComposer AddSmallButton(string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null) => Add(new GuiElementTextButton { Text = text, OnClick = onClick, Bounds = bounds, Key = key });
        /// <summary>
        /// Only sets Composed; in the game this lays out and draws the elements, while here no text
        /// is rendered and no bounds are computed.
        /// </summary>
        public GuiComposer Compose(bool focusFirstElement = true) { Composed = true; return this; }

        public GuiElementDynamicText GetDynamicText(string key) => Elements.Find(e => e.Key == key) as GuiElementDynamicText;

        private GuiComposer Add(GuiElement element)
        {
            Elements.Add(element);
            return this;
        }
    }
}
