using Alvavel.PaperUI;
using Alvavel.PaperUI.LayoutEngine;
using Alvavel.Quill;
using Alvavel.Scribe;
using Alvavel.Vector;
using Xunit;

namespace AlvavelUi.Tests;

public class PaperTests
{
    private const string FontPath = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    /// <summary>Renderer that keeps textures in memory and draws nothing (no GPU in tests).</summary>
    private sealed class MemoryRenderer : ICanvasRenderer
    {
        public object CreateTexture(uint width, uint height) => new Int2((int)width, (int)height);
        public Int2 GetTextureSize(object texture) => (Int2)texture;
        public void SetTextureData(object texture, IntRect bounds, byte[] data) { }
        public void RenderCalls(Canvas canvas, IReadOnlyList<DrawCall> drawCalls) { }
    }

    private sealed class Clipboard : IClipboardHandler
    {
        public string Text = string.Empty;
        public string GetClipboardText() => Text;
        public void SetClipboardText(string text) => Text = text;
    }

    private static Paper NewPaper(int w = 800, int h = 600)
        => new(new MemoryRenderer(), w, h, new FontAtlasSettings { AtlasSize = 512 });

    private static void AssertRect(ElementBuilder b, float x, float y, float w, float h)
    {
        Rect r = b.Element.Rect;
        Assert.Equal(x, r.Min.X, 0.01f);
        Assert.Equal(y, r.Min.Y, 0.01f);
        Assert.Equal(w, r.Size.X, 0.01f);
        Assert.Equal(h, r.Size.Y, 0.01f);
    }

    [Fact]
    public void Layout_SizesGapPaddingAutoTextAndAnchors()
    {
        var font = new FontFile(FontPath);
        var ui = NewPaper();
        ElementBuilder row, px, pct, auto, stretch, col, first, second, badge, bottom;
        ui.BeginFrame(0.016f, 1f);
        using ((row = ui.Row("row").Width(400).Height(60).Padding(10, 5).Gap(4).AlignItems(LayoutAlignment.Center)).Enter())
        {
            px = ui.Box("px").Width(50).Height(20);
            pct = ui.Box("pct").Width(UnitValue.Percentage(25)).Height(UnitValue.Percentage(100));
            auto = ui.Box("auto").Width(UnitValue.Auto).Height(30).Text("Hello", font).FontSize(20);
            stretch = ui.Box("stretch");
        }
        // A column placed by Left/Top in the root's stack: unset widths stretch, margins add space.
        using ((col = ui.Column("col").Left(500).Top(100).Width(200).Height(UnitValue.Auto).Padding(8).Gap(6)).Enter())
        {
            first = ui.Box("a").Height(30).Margin(0, 0, 0, 4);
            second = ui.Box("b").Height(20).Margin(10, 0, 0, 0);
        }
        badge = ui.Box("badge").PositionType(PositionType.Absolute).AnchorTop(14).AnchorRight(16)
            .Width(UnitValue.Auto).Height(22).Text("60 FPS", font).FontSize(13);
        bottom = ui.Box("bottom").PositionType(PositionType.Absolute).Left(18).Bottom(14).Width(100).Height(20);
        ui.EndFrame();

        float helloW = ui.Canvas.Text.FontEngine.MeasureText("Hello", font, 20).X;
        float fpsW = ui.Canvas.Text.FontEngine.MeasureText("60 FPS", font, 13).X;
        Assert.True(helloW > 30 && helloW < 80, $"text width {helloW}");

        AssertRect(row, 0, 0, 400, 60);
        AssertRect(px, 10, 5 + 15, 50, 20);                  // centred across the 50 px content height
        AssertRect(pct, 64, 5, 95, 50);                      // 25% of 380, 100% of 50
        AssertRect(auto, 163, 15, helloW, 30);
        AssertRect(stretch, 167 + helloW, 5, 380 - 50 - 95 - helloW - 12, 50);
        AssertRect(col, 500, 100, 200, 8 + 30 + 4 + 6 + 20 + 8);
        AssertRect(first, 508, 108, 184, 30);
        AssertRect(second, 518, 148, 174, 20);
        AssertRect(badge, 800 - 16 - fpsW, 14, fpsW, 22);
        AssertRect(bottom, 18, 600 - 14 - 20, 100, 20);
    }

    [Fact]
    public void Click_PassesNonInteractableChild_ButNotClippedRow()
    {
        var ui = NewPaper();
        var clicked = new List<string>();
        void Build()
        {
            ui.BeginFrame(0.016f, 1f);
            using (ui.Column("list").Width(200).Height(100).Clip().Enter())
            using (ui.Column("inner").Height(UnitValue.Auto).TranslateY(-20).Enter())
            {
                for (int i = 0; i < 5; i++)
                {
                    int n = i;
                    using (ui.Row($"r{i}").Height(40).OnClick(_ => clicked.Add($"r{n}")).Enter())
                        ui.Box("label").IsNotInteractable();
                }
            }
            ui.EndFrame();
        }

        Build();
        ui.SetPointerState(PaperMouseBtn.Left, 50, 30, true, false);   // row 1 spans 20..60 after the shift
        Build();
        ui.SetPointerState(PaperMouseBtn.Left, 50, 30, false, false);
        ui.SetPointerState(PaperMouseBtn.Left, 50, 110, true, false);  // row 3 (100..140) is clipped at 100
        Build();

        Assert.Equal(new[] { "r1" }, clicked);
    }

    [Fact]
    public void TextField_EditsByKeysAndClipboard()
    {
        var font = new FontFile(FontPath);
        var ui = NewPaper();
        var clip = new Clipboard { Text = "12\n345" };
        ui.SetClipboardHandler(clip);
        string value = string.Empty;
        var changes = new List<string>();
        var settings = new ElementBuilder.TextInputSettings { Font = font, MaxLength = 6, Placeholder = "CODE" };

        void Frame(Action? input = null, params PaperKey[] held)
        {
            input?.Invoke();
            foreach (PaperKey k in Enum.GetValues<PaperKey>())
                ui.SetKeyState(k, held.Contains(k));
            ui.BeginFrame(0.016f, 1f);
            ui.Box("field").Width(200).Height(30).FontSize(16)
                .TextField(value, settings, v => { value = v; changes.Add(v); });
            ui.EndFrame();
        }

        Frame();
        Frame(() => ui.SetPointerState(PaperMouseBtn.Left, 100, 15, true, false));   // focus by click
        Frame(() => { ui.PushInputText('a'); ui.PushInputText('b'); });
        Assert.Equal("ab", value);
        Frame(null, PaperKey.LeftArrow);
        Frame(() => ui.PushInputText('X'));
        Assert.Equal("aXb", value);
        Frame(null, PaperKey.Backspace);
        Frame(null, PaperKey.End);
        Frame(null, PaperKey.LeftCtrl);
        Frame(null, PaperKey.LeftCtrl, PaperKey.V);                                 // paste, cut to MaxLength
        Assert.Equal("ab1234", value);
        Frame(null, PaperKey.Home);
        Frame(null, PaperKey.Delete);
        Assert.Equal("b1234", value);
        Frame(null, PaperKey.LeftCtrl);
        Frame(null, PaperKey.LeftCtrl, PaperKey.A);
        Frame(null, PaperKey.LeftCtrl, PaperKey.A, PaperKey.X);
        Assert.Equal("b1234", clip.Text);
        Assert.Equal(string.Empty, value);
        Assert.Equal(new[] { "ab", "aXb", "ab", "ab1234", "b1234", "" }, changes);

        // A click elsewhere takes the focus away: typing no longer reaches the field.
        Frame(() => ui.SetPointerState(PaperMouseBtn.Left, 500, 400, true, false));
        Frame(() => ui.PushInputText('z'));
        Assert.Equal(string.Empty, value);
    }
}
