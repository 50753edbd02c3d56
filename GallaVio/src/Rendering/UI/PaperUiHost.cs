/*
 * Hosts a PaperUI instance on top of a Raylib window. The constructor builds the renderer, creates
 * Paper at the current screen size, installs a clipboard handler, picks fonts from the Windows
 * font folder through fallback chains and uploads an embedded logo. Each frame the caller runs
 * BeginFrame, builds UI, then EndFrame. BeginFrame syncs resolution, backdrop and SDF range and
 * forwards mouse, text and key input. EndFrame finishes the frame and mirrors PaperUI's requested
 * cursor onto the OS cursor. Dispose frees the logo texture and the renderer.
 */
using System;
using System.Runtime.InteropServices;
using Alvavel.PaperUI;
using Alvavel.Quill;
using Raylib_cs;
using UIFont = global::Alvavel.Scribe.FontFile;
using GallaVio.Rendering;

namespace GallaVio.Rendering.UI;

/// <summary>
/// The PaperUI shell: owns the <see cref="Paper"/> instance, the system UI
/// fonts and the embedded logo texture, and forwards Raylib input to it each
/// frame. Drawing goes through <see cref="PaperRaylibRenderer"/>.
/// </summary>
public sealed class PaperUiHost : IDisposable
{
    public Paper UI { get; }
    public UIFont FontRegular { get; }
    public UIFont FontBold { get; }
    public UIFont FontMono { get; }
    /// <summary>Embedded volli_icon.png wrapped as a PaperUI texture handle.</summary>
    public object? LogoTextureObj { get; }

    private readonly PaperRaylibRenderer _renderer;
    private readonly Texture2D _logoTex;
    private readonly bool _hasLogoTex;
    /// <summary>
    /// Size last passed to Paper, clamped to at least 1, so BeginFrame calls SetResolution only
    /// when the window size actually changes.
    /// </summary>
    private int _lastWidth;
    private int _lastHeight;
    /// <summary>
    /// Starts as Arrow, so an EndFrame that wants Arrow on the first frame makes no SetMouseCursor
    /// call.
    /// </summary>
    private PaperCursor _lastCursor = PaperCursor.Arrow;

    public PaperUiHost()
    {
        _renderer = new PaperRaylibRenderer();
        // Clamped so a zero-sized window (for example 0x0 while minimized) still gives Paper a 1x1
        // resolution.
        _lastWidth = Math.Max(1, Raylib.GetScreenWidth());
        _lastHeight = Math.Max(1, Raylib.GetScreenHeight());

        FontAtlasSettings atlasSettings = new FontAtlasSettings
        {
            AtlasSize = 1024
        };

        UI = new Paper(_renderer, _lastWidth, _lastHeight, atlasSettings);
        UI.SetClipboardHandler(new RaylibClipboardHandler());

        // Only the regular font is mandatory, and construction throws without it. Bold falls back
        // to regular, and mono falls back to bold, which may itself be the regular font.
        // Candidates are tried left to right.
        FontRegular = LoadSystemFont("segoeui.ttf", "seguisb.ttf", "arial.ttf", "calibri.ttf")
                      ?? throw new InvalidOperationException("No usable system UI font found.");
        FontBold = LoadSystemFont("segoeuib.ttf", "arialbd.ttf", "calibrib.ttf", "bahnschrift.ttf")
                   ?? FontRegular;
        FontMono = LoadSystemFont("consolab.ttf", "consola.ttf", "segoeuib.ttf")
                   ?? FontBold;

        // Registers bold then regular as fallback fonts with Paper.
        UI.AddFallbackFont(FontBold);
        UI.AddFallbackFont(FontRegular);

        // On failure _hasLogoTex is false and LogoTextureObj stays null, so callers must handle a
        // missing logo.
        _logoTex = LoadEmbeddedLogo(out _hasLogoTex);
        if (_hasLogoTex)
            LogoTextureObj = _renderer.WrapExternalTexture(_logoTex);
    }

    /// <summary>
    /// Per-frame input/layout begin. <paramref name="sceneBackdrop"/> is handed
    /// to the renderer as the backdrop texture; pointer, wheel, text and key
    /// input are only forwarded while <paramref name="forwardTextAndPointerInput"/>
    /// is true.
    /// </summary>
    public void BeginFrame(float dt, Texture2D? sceneBackdrop, bool forwardTextAndPointerInput)
    {
        int w = Math.Max(1, Raylib.GetScreenWidth());
        int h = Math.Max(1, Raylib.GetScreenHeight());
        if (w != _lastWidth || h != _lastHeight)
        {
            _lastWidth = w;
            _lastHeight = h;
            UI.SetResolution(w, h);
        }

        _renderer.SetBackdropTexture(sceneBackdrop);
        // Copied every frame so the renderer's SDF text shading uses the same distance range the
        // font engine baked the atlas with.
        _renderer.SdfDistanceRange = UI.Canvas.Text.FontEngine.DistanceRange;
        UI.DisplayFramebufferScale = new Alvavel.Vector.Float2(1f, 1f);

        if (forwardTextAndPointerInput)
        {
            System.Numerics.Vector2 mp = Raylib.GetMousePosition();
            UI.SetPointerPosition(mp.X, mp.Y);
            // Edge-triggered: only the frame of a press or release is reported, and a hold reports
            // nothing. Because of the else-if, a press and release landing in the same frame
            // report only the press.
            if (Raylib.IsMouseButtonPressed(MouseButton.Left))
                UI.SetPointerState(PaperMouseBtn.Left, mp.X, mp.Y, true, false);
            else if (Raylib.IsMouseButtonReleased(MouseButton.Left))
                UI.SetPointerState(PaperMouseBtn.Left, mp.X, mp.Y, false, false);
            if (Raylib.IsMouseButtonPressed(MouseButton.Right))
                UI.SetPointerState(PaperMouseBtn.Right, mp.X, mp.Y, true, false);
            else if (Raylib.IsMouseButtonReleased(MouseButton.Right))
                UI.SetPointerState(PaperMouseBtn.Right, mp.X, mp.Y, false, false);
            if (Raylib.IsMouseButtonPressed(MouseButton.Middle))
                UI.SetPointerState(PaperMouseBtn.Middle, mp.X, mp.Y, true, false);
            else if (Raylib.IsMouseButtonReleased(MouseButton.Middle))
                UI.SetPointerState(PaperMouseBtn.Middle, mp.X, mp.Y, false, false);

            // Tiny wheel values below 0.001 are treated as no scroll and not sent.
            float wheel = Raylib.GetMouseWheelMove();
            if (MathF.Abs(wheel) > 0.001f)
                UI.SetPointerWheel(wheel);

            // Drains Raylib's queued characters for this frame; GetCharPressed returns 0 once the
            // queue is empty.
            for (int ch = Raylib.GetCharPressed(); ch > 0; ch = Raylib.GetCharPressed())
                UI.PushInputText((char)ch);

            // Level-triggered: every mapped key's current down state is sent each frame, whether
            // it changed or not.
            foreach (var kv in KeyMap)
                UI.SetKeyState(kv.paper, Raylib.IsKeyDown(kv.ray));
        }
        else
        {
            // Off-screen so nothing registers hover/click.
            UI.SetPointerPosition(-9999f, -9999f);
        }

        // dt is floored at 0.001, so a dt of 0 or a negative value reaches Paper as 0.001.
        UI.BeginFrame(MathF.Max(dt, 0.001f), 1f);
    }

    /// <summary>End layout + emit draws, then route the OS cursor to whichever
    /// widget is hovered.</summary>
    public void EndFrame(bool updateCursor)
    {
        UI.EndFrame();

        // With updateCursor false the cursor is forced back to the default arrow.
        PaperCursor desired = updateCursor ? UI.CurrentCursor : PaperCursor.Arrow;
        // SetMouseCursor is called only when the requested cursor changes.
        if (desired != _lastCursor)
        {
            _lastCursor = desired;
            // Arrow and any cursor not listed here map to Raylib's default cursor.
            MouseCursor cursor = desired switch
            {
                PaperCursor.Hand => MouseCursor.PointingHand,
                PaperCursor.IBeam => MouseCursor.IBeam,
                PaperCursor.ResizeH => MouseCursor.ResizeEw,
                PaperCursor.ResizeV => MouseCursor.ResizeNs,
                _ => MouseCursor.Default
            };
            Raylib.SetMouseCursor(cursor);
        }
    }

    private static UIFont? LoadSystemFont(params string[] candidates)
    {
        // Looks only in the Windows Fonts folder. Returns the first candidate that exists and
        // loads, or null if none do.
        string fontsDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
        foreach (string cand in candidates)
        {
            string full = System.IO.Path.Combine(fontsDir, cand);
            if (!System.IO.File.Exists(full))
                continue;
            try
            {
                return new UIFont(full);
            }
            catch
            {
                // Unreadable font — try the next candidate.
            }
        }
        return null;
    }

    /// <summary>Pre-mip + trilinear so downscaling the logo doesn't alias.</summary>
    private static Texture2D LoadEmbeddedLogo(out bool loaded)
    {
        try
        {
            // A missing resource gives a null stream, which falls through to the not-loaded
            // result.
            using var s = typeof(PaperUiHost).Assembly.GetManifestResourceStream("volli_icon.png");
            if (s != null)
            {
                var buf = new byte[s.Length];
                s.ReadExactly(buf);
                Image img = Raylib.LoadImageFromMemory(".png", buf);
                // A zero width means LoadImageFromMemory could not decode the bytes.
                if (img.Width > 0)
                {
                    Texture2D tex = Raylib.LoadTextureFromImage(img);
                    // The CPU-side image is no longer needed once uploaded.
                    Raylib.UnloadImage(img);
                    // Id 0 means the GPU upload failed.
                    if (tex.Id != 0)
                    {
                        // Mipmaps must exist before trilinear filtering can blend between levels.
                        Raylib.GenTextureMipmaps(ref tex);
                        Raylib.SetTextureFilter(tex, TextureFilter.Trilinear);
                        loaded = true;
                        return tex;
                    }
                }
            }
        }
        catch
        {
        }
        // Reached on any failure, including exceptions, which are swallowed. It returns an empty
        // texture with loaded set to false.
        loaded = false;
        return default;
    }

    public void Dispose()
    {
        // Skips unloading when no logo was created, so an empty texture is never passed to
        // UnloadTexture.
        if (_hasLogoTex && _logoTex.Id != 0)
            Raylib.UnloadTexture(_logoTex);
        _renderer.Dispose();
    }

    /// <summary>
    /// Pairs each Raylib key with a PaperUI key. Only keys listed here reach SetKeyState, so a key
    /// left out is invisible to PaperUI's key handling.
    /// </summary>
    private static readonly (KeyboardKey ray, PaperKey paper)[] KeyMap =
    {
        (KeyboardKey.Backspace, PaperKey.Backspace),
        (KeyboardKey.Delete, PaperKey.Delete),
        (KeyboardKey.Enter, PaperKey.Enter),
        (KeyboardKey.KpEnter, PaperKey.KeypadEnter),
        (KeyboardKey.Tab, PaperKey.Tab),
        (KeyboardKey.Escape, PaperKey.Escape),
        (KeyboardKey.Left, PaperKey.LeftArrow),
        (KeyboardKey.Right, PaperKey.RightArrow),
        (KeyboardKey.Up, PaperKey.UpArrow),
        (KeyboardKey.Down, PaperKey.DownArrow),
        (KeyboardKey.Home, PaperKey.Home),
        (KeyboardKey.End, PaperKey.End),
        (KeyboardKey.LeftControl, PaperKey.LeftCtrl),
        (KeyboardKey.RightControl, PaperKey.RightCtrl),
        (KeyboardKey.LeftShift, PaperKey.LeftShift),
        (KeyboardKey.RightShift, PaperKey.RightShift),
        (KeyboardKey.LeftAlt, PaperKey.LeftAlt),
        (KeyboardKey.RightAlt, PaperKey.RightAlt),
        (KeyboardKey.A, PaperKey.A),
        (KeyboardKey.C, PaperKey.C),
        (KeyboardKey.V, PaperKey.V),
        (KeyboardKey.X, PaperKey.X),
        (KeyboardKey.Z, PaperKey.Z),
    };
}
