using System;
using System.Collections.Generic;
using System.Numerics;
using ImGuiNET;
using Vintagestory.API.Client;

namespace lanlara.src.Gui
{
    /// <summary>
    /// Owns the client's ImGui context and runs its frame in the Ortho stage while the owner is
    /// visible, handing the draw data to the game's renderer. The context, and with it the native
    /// library, is only created on the first visible frame.
    /// </summary>
    public class ImGuiHost : IRenderer
    {
        private static readonly Dictionary<GlKeys, ImGuiKey> Keys = new Dictionary<GlKeys, ImGuiKey>
        {
            [GlKeys.Escape] = ImGuiKey.Escape, [GlKeys.Enter] = ImGuiKey.Enter, [GlKeys.Tab] = ImGuiKey.Tab,
            [GlKeys.BackSpace] = ImGuiKey.Backspace, [GlKeys.Delete] = ImGuiKey.Delete,
            [GlKeys.Left] = ImGuiKey.LeftArrow, [GlKeys.Right] = ImGuiKey.RightArrow
        };

        private readonly ICoreClientAPI capi;
        private readonly Func<bool> visible;
        private readonly Action draw;
        private IntPtr context;

        public double RenderOrder => 1.0;
        public int RenderRange => 0;

        public ImGuiHost(ICoreClientAPI capi, Func<bool> visible, Action draw)
        {
            this.capi = capi;
            this.visible = visible;
            this.draw = draw;
            capi.Event.RegisterRenderer(this, EnumRenderStage.Ortho, "lanlara-imgui");
            capi.Event.KeyDown += e => OnKey(e, true);
            capi.Event.KeyUp += e => OnKey(e, false);
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (!visible()) return;
            if (context == IntPtr.Zero) CreateContext();
            ImGui.SetCurrentContext(context);

            ImGuiIOPtr io = ImGui.GetIO();
            io.DisplaySize = new Vector2(capi.Render.FrameWidth, capi.Render.FrameHeight);
            io.DeltaTime = deltaTime > 0 ? deltaTime : 1f / 60f;
            io.AddMousePosEvent(capi.Input.MouseX, capi.Input.MouseY);
            io.AddMouseButtonEvent(0, capi.Input.MouseButton.Left);
            io.AddMouseButtonEvent(1, capi.Input.MouseButton.Right);

            ImGui.NewFrame();
            draw();
            ImGui.Render();
            capi.Render.RenderImGuiDrawData(ImGui.GetDrawData());
        }

        private unsafe void CreateContext()
        {
            context = ImGui.CreateContext();
            ImGui.SetCurrentContext(context);
            ImGuiIOPtr io = ImGui.GetIO();
            // No imgui.ini in the game's folder: the panel opens where its code puts it.
            io.NativePtr->IniFilename = null;
            // The font atlas must exist before the first NewFrame; the renderer keeps the pixels.
            io.Fonts.GetTexDataAsRGBA32(out IntPtr pixels, out int width, out int height);
            io.Fonts.SetTexID((IntPtr)capi.Render.LoadRgbaTexture(pixels, width, height));
            io.Fonts.ClearTexData();
        }

        private void OnKey(KeyEvent e, bool down)
        {
            if (context == IntPtr.Zero || !visible()) return;
            ImGui.SetCurrentContext(context);
            ImGuiIOPtr io = ImGui.GetIO();
            if (Keys.TryGetValue((GlKeys)e.KeyCode, out ImGuiKey key)) io.AddKeyEvent(key, down);
            if (down && e.KeyChar >= ' ') io.AddInputCharacter(e.KeyChar);
            // Typing into a field must not also walk the player around.
            if (io.WantCaptureKeyboard) e.Handled = true;
        }

        public void Dispose()
        {
            capi.Event.UnregisterRenderer(this, EnumRenderStage.Ortho);
            if (context == IntPtr.Zero) return;
            ImGui.DestroyContext(context);
            context = IntPtr.Zero;
        }
    }
}
