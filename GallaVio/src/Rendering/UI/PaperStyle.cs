// Shared PaperStyle helpers for the Paper UI layer.
//
// This is the visual design system for the Volli launcher and the in-game
// pause overlay. It paints readable dark glass surfaces, bright gold primary
// actions, rounded cards, segmented tabs, and consistent controls so both
// screens read as one product.
//
// Everything here is a thin layer over Paper's typed Style API (BackgroundColor,
// BackgroundLinearGradient, BoxShadow, BackdropBlur, Rounded, BorderWidth,
// Hovered, Active, OnClick, Cursor, Transition).
using Alvavel.PaperUI;
using Alvavel.Quill;
using Alvavel.Vector;
using RColor = Alvavel.Vector.Color;
using PUnit = Alvavel.PaperUI.LayoutEngine.UnitValue;

namespace GallaVio.Rendering.UI;

/// <summary>
/// Shared visual tokens + element-builder helpers for the Volli launcher and
/// its in-game pause overlay.
/// </summary>
public static class PaperStyle
{
    // -------------------------------------------------------------------
    // Color tokens — navy glass + gold accent.
    // -------------------------------------------------------------------
    /// Full-tree scrim so the background stays clearly secondary.
    public static readonly RColor Scrim        = Rgba(  6,  10,  18, 138);
    /// Primary glass panel — darker navy with visible readable edge.
    public static readonly RColor GlassPanel   = Rgba( 15,  22,  36, 178);
    /// Fine card tint behind grouped copy.
    public static readonly RColor CardBg       = Rgba(255, 255, 255,  13);
    public static readonly RColor CardHover    = Rgba(255, 255, 255,  26);
    public static readonly RColor BorderSoft   = Rgba(255, 255, 255,  28);
    public static readonly RColor BorderGlow   = Rgba(255, 255, 255,  62);
    /// Primary action gold.
    public static readonly RColor Gold         = Rgba(255, 192,  54, 255);
    public static readonly RColor GoldTop      = Rgba(255, 212,  92, 255);
    public static readonly RColor GoldBot      = Rgba(242, 162,  34, 255);
    public static readonly RColor Cyan         = Rgba( 74, 202, 255, 255);
    public static readonly RColor Coral        = Rgba(255, 106,  94, 255);
    public static readonly RColor Mint         = Rgba( 84, 224, 154, 255);
    public static readonly RColor TextLight    = Rgba(245, 248, 255, 255);
    public static readonly RColor TextMuted    = Rgba(164, 180, 206, 255);
    public static readonly RColor TextInk      = Rgba( 14,  20,  32, 255);
    public static readonly RColor ShadowDeep   = Rgba(  4,   8,  16, 128);
    public static readonly RColor ShadowSoft   = Rgba(  4,   8,  16,  78);

    /// <summary>
    /// Alpha defaults to opaque. Values are 0..255 bytes converted through FromBytes, so Scrim's
    /// 138 is about 54% opacity.
    /// </summary>
    public static RColor Rgba(byte r, byte g, byte b, byte a = 255)
        => RColor.FromBytes(r, g, b, a);

    /// <summary>Single-color overlay that keeps the base hue but swaps alpha.</summary>
    public static RColor WithAlpha(RColor c, float alpha)
        => new(c.R, c.G, c.B, alpha);

    // Cubic ease-out used for every control-state animation, so hover/press
    // feel consistent across the whole project.
    public static float EaseOutCubic(float t)
        => 1f - MathF.Pow(1f - Math.Clamp(t, 0f, 1f), 3f);

    // -------------------------------------------------------------------
    // Panel + button helpers (all paint with Paper Style API).
    // -------------------------------------------------------------------

    /// <summary>
    /// Glass surface via the Paper style API: a translucent fill, backdrop
    /// blur, deep soft shadow, and a hairline border.
    /// </summary>
    public static ElementBuilder ApplyGlassPanel(
        this ElementBuilder b,
        float radius = 16f,
        float blur = 18f)
    {
        // Returns the same builder so callers can keep chaining layout calls after the glass
        // styling.
        return b
            .BackgroundColor(GlassPanel)
            .BackdropBlur(blur)
            .Rounded(radius)
            .BorderWidth(1f)
            .BorderColor(BorderSoft)
            .BoxShadow(0f, 16f, 34f, -4f, ShadowDeep);
    }

    /// Primary CTA: tall gold gradient, dark navy label, soft gold glow.
    public static void PrimaryButton(
        PaperUiHost host,
        string id,
        string label,
        Action onClick,
        float height = 44f,
        float fontSize = 16.5f,
        Action<Canvas, Rect>? drawIcon = null)
    {
        var ui = host.UI;
        // Only scale is transitioned here; the hover gradient swaps instantly.
        using (ui.Row(id)
          .Height(height)
          .Rounded(11f)
          .Padding(16f, 0f)
          .Gap(10f)
          .AlignItems(LayoutAlignment.CenterY)
          .JustifyContent(LayoutJustification.Center)
          .BackgroundLinearGradient(0f, 0f, 0f, 1f, GoldTop, GoldBot)
          .BoxShadow(0f, 6f, 18f, -2f, Rgba(255, 178, 42, 72))
          .Cursor(PaperCursor.Pointer)
          .Transition(GuiProp.ScaleX, 0.12f, EaseOutCubic)
          .Transition(GuiProp.ScaleY, 0.12f, EaseOutCubic)
          .Hovered
            .Scale(1.018f)
            .BackgroundLinearGradient(0f, 0f, 0f, 1f, Rgba(255, 224, 128, 255), GoldTop)
          .End()
          .Active
            .Scale(0.985f)
          .End()
          .OnClick(_ => onClick())
          .Enter())
        {
            if (drawIcon != null)
            {
                // HookToParent and IsNotInteractable keep the icon from taking the click, so it
                // falls through to the row's OnClick.
                using (ui.Box("ico").Size(18f).HookToParent().IsNotInteractable().Enter())
                {
                    ui.Draw(drawIcon);
                }
            }

            // The label is auto-width and full-height so the row's centre justification centres
            // the icon and text together.
            ui.Box("lbl")
              .Size(PUnit.Auto, PUnit.Percentage(100f))
              .Text(label, host.FontBold)
              .FontSize(fontSize)
              .TextColor(TextInk)
              .Alignment(TextAlignment.Center)
              .HookToParent()
              .IsNotInteractable();
        }
    }

    /// <summary>
    /// Secondary action: frosted pill with a soft border, a brighter hover
    /// wash and a slight hover scale. Active=true fills with a dim cyan tint
    /// and a cyan border and label.
    /// </summary>
    public static void SecondaryButton(
        PaperUiHost host,
        string id,
        string label,
        Action onClick,
        float height = 40f,
        float fontSize = 15.5f,
        bool activeHighlight = false,
        Action<Canvas, Rect>? drawIcon = null)
    {
        var ui = host.UI;
        // The highlighted fill is Cyan at alpha 34, and 48 on hover, keeping the selected state
        // distinct from the plain white card tints.
        RColor baseBg     = activeHighlight ? Rgba( 74, 202, 255,  34) : CardBg;
        RColor baseBorder = activeHighlight ? Cyan           : BorderSoft;
        RColor textCol    = activeHighlight ? Cyan           : TextLight;

        using (ui.Row(id)
          .Height(height)
          .Rounded(10f)
          .Padding(14f, 0f)
          .Gap(8f)
          .AlignItems(LayoutAlignment.CenterY)
          .JustifyContent(LayoutJustification.Center)
          .BackgroundColor(baseBg)
          .BorderWidth(1f)
          .BorderColor(baseBorder)
          .Cursor(PaperCursor.Pointer)
          .Transition(GuiProp.BackgroundColor, 0.14f, EaseOutCubic)
          .Transition(GuiProp.BorderColor, 0.14f, EaseOutCubic)
          .Transition(GuiProp.ScaleX, 0.12f, EaseOutCubic)
          .Transition(GuiProp.ScaleY, 0.12f, EaseOutCubic)
          .Hovered
            .BackgroundColor(activeHighlight ? Rgba( 74, 202, 255,  48) : CardHover)
            .BorderColor(activeHighlight ? Cyan : BorderGlow)
            .Scale(1.014f)
          .End()
          .Active
            .Scale(0.985f)
          .End()
          .OnClick(_ => onClick())
          .Enter())
        {
            if (drawIcon != null)
            {
                using (ui.Box("ico").Size(16f).HookToParent().IsNotInteractable().Enter())
                {
                    ui.Draw(drawIcon);
                }
            }

            ui.Box("lbl")
              .Size(PUnit.Auto, PUnit.Percentage(100f))
              .Text(label, host.FontBold)
              .FontSize(fontSize)
              .TextColor(textCol)
              .Alignment(TextAlignment.Center)
              .HookToParent()
              .IsNotInteractable();
        }
    }

    /// <summary>
    /// Segmented pill control: one rounded container, equal-width segments,
    /// one active segment with a brighter fill. <paramref name="allowClick"/>
    /// is false for greyed-out segments.
    /// </summary>
    public static void SegmentedTabs(
        PaperUiHost host,
        string id,
        string[] labels,
        int activeIndex,
        Action<int> onSelect,
        float height = 38f,
        bool allowClick = true)
    {
        var ui = host.UI;
        using (ui.Row(id)
          .Height(height)
          .Padding(4f)
          .Gap(4f)
          .Rounded(10f)
          .BackgroundColor(Rgba(255, 255, 255, 11))
          .BorderWidth(1f)
          .BorderColor(Rgba(255, 255, 255, 16))
          .Enter())
        {
            for (int i = 0; i < labels.Length; i++)
            {
                // The index is copied per iteration so each click closure keeps its own segment
                // index rather than sharing the loop variable.
                int idx = i;
                // An activeIndex outside 0..labels.Length-1 leaves every segment inactive, and an
                // empty labels array draws only the empty container.
                bool active = idx == activeIndex;

                var seg = ui.Box($"seg_{idx}")
                            .Width(PUnit.Stretch(1f))
                            .Height(PUnit.Percentage(100f))
                            .Rounded(7f)
                            .BackgroundColor(active ? Rgba(255, 255, 255, 28) : Rgba(255, 255, 255, 0))
                            .Text(labels[idx], active ? host.FontBold : host.FontRegular)
                            .FontSize(14.5f)
                            .TextColor(active ? TextLight : TextMuted)
                            .Alignment(TextAlignment.Center)
                            .Cursor(allowClick ? PaperCursor.Pointer : PaperCursor.Default)
                            .Transition(GuiProp.BackgroundColor, 0.14f, EaseOutCubic)
                            .Hovered
                              .BackgroundColor(active ? Rgba(255, 255, 255, 32) : Rgba(255, 255, 255, 14))
                            .End();

                // Without a click handler a segment still shows its hover wash but does nothing.
                // Clicking the active segment never calls onSelect, so onSelect only fires on a
                // real change.
                if (allowClick)
                    seg.OnClick(_ => { if (!active) onSelect(idx); });
            }
        }
    }

    /// <summary>
    /// One option row: [label] ... [ &lt; value &gt; ]. The left arrow steps
    /// back; the value and the right arrow step forward. When
    /// <paramref name="focused"/> the row gets a warm gold border so it reads
    /// as the focused control.
    /// </summary>
    public static void SelectorRow(
        PaperUiHost host,
        string id,
        string label,
        string value,
        Action<int> onDelta,
        bool focused = false)
    {
        var ui = host.UI;
        using (ui.Row(id)
          .Height(40f)
          .Padding(14f, 0f)
          .AlignItems(LayoutAlignment.CenterY)
          .Rounded(10f)
          .BackgroundColor(focused ? Rgba(255, 255, 255, 20) : CardBg)
          .BorderWidth(1f)
          .BorderColor(focused ? Rgba(255, 192, 54, 150) : Rgba(255, 255, 255, 16))
          .Transition(GuiProp.BackgroundColor, 0.14f, EaseOutCubic)
          .Hovered.BackgroundColor(CardHover).End()
          .Enter())
        {
            ui.Box("lbl")
              .Width(PUnit.Stretch(1f))
              .Height(PUnit.Percentage(100f))
              .Text(label, host.FontRegular)
              .FontSize(15f)
              .TextColor(TextMuted)
              .Alignment(TextAlignment.Left)
              .IsNotInteractable();

            // Previous arrow — click jumps back one step.
            ui.Box("prev")
              .Size(28f, 28f)
              .Rounded(7f)
              .BackgroundColor(Rgba(255, 255, 255, 0))
              .Text("<", host.FontBold)
              .FontSize(15f)
              .TextColor(TextMuted)
              .Alignment(TextAlignment.Center)
              .Cursor(PaperCursor.Pointer)
              .Hovered
                .BackgroundColor(Rgba(255, 255, 255, 18))
                .TextColor(Gold)
              .End()
              .OnClick(_ => onDelta(-1));

            // Clicking the value steps forward like the right arrow, so a row can be cycled with
            // repeated clicks on its centre. There is no wrap or range check here, so the caller
            // must clamp or wrap.
            ui.Box("val")
              .Width(96f)
              .Height(PUnit.Percentage(100f))
              .Text(value, host.FontBold)
              .FontSize(15f)
              .TextColor(TextLight)
              .Alignment(TextAlignment.Center)
              .Cursor(PaperCursor.Pointer)
              .OnClick(_ => onDelta(1));

            // Next arrow — click jumps forward one step.
            ui.Box("next")
              .Size(28f, 28f)
              .Rounded(7f)
              .BackgroundColor(Rgba(255, 255, 255, 0))
              .Text(">", host.FontBold)
              .FontSize(15f)
              .TextColor(TextMuted)
              .Alignment(TextAlignment.Center)
              .Cursor(PaperCursor.Pointer)
              .Hovered
                .BackgroundColor(Rgba(255, 255, 255, 18))
                .TextColor(Gold)
              .End()
              .OnClick(_ => onDelta(1));
        }
    }

    /// <summary>
    /// Three-column stat row: home value | stat label | away value.
    /// </summary>
    public static void StatRow(
        PaperUiHost host,
        string id,
        string label,
        string homeVal,
        string awayVal)
    {
        var ui = host.UI;
        using (ui.Row(id)
          .Height(28f)
          .Padding(14f, 0f)
          .Rounded(7f)
          .BackgroundColor(CardBg)
          .AlignItems(LayoutAlignment.CenterY)
          .Enter())
        {
            // The home and away columns are fixed at 60 wide so labels stay centred across rows
            // whatever the value widths. Text longer than that is not handled here.
            ui.Box("h")
              .Width(60f)
              .Height(28f)
              .Text(homeVal, host.FontBold)
              .FontSize(15f)
              .TextColor(Cyan)
              .Alignment(TextAlignment.Left);

            ui.Box("m")
              .Width(PUnit.Stretch(1f))
              .Height(28f)
              .Text(label, host.FontRegular)
              .FontSize(14f)
              .TextColor(TextMuted)
              .Alignment(TextAlignment.Center);

            ui.Box("a")
              .Width(60f)
              .Height(28f)
              .Text(awayVal, host.FontBold)
              .FontSize(15f)
              .TextColor(Coral)
              .Alignment(TextAlignment.Right);
        }
    }

    /// <summary>Small dark play triangle using pure Quill paths.</summary>
    public static void DrawPlayIcon(Canvas c, Rect r)
    {
        // The centre is pushed to 54% of the width because a triangle's visual weight sits left of
        // its bounding centre. For an 18-unit box, cx is 9.72 from the left edge and s is 6.12.
        float cx = r.Min.X + r.Size.X * 0.54f;
        float cy = r.Min.Y + r.Size.Y * 0.5f;
        float s = r.Size.X * 0.34f;
        c.BeginPath();
        // The tips run from cx-0.72s to cx+0.95s horizontally and ±0.9s vertically. With s = 6.12
        // that spans about 10.2 by 11.0 units inside an 18-unit box.
        c.MoveTo(cx - s * 0.72f, cy - s * 0.9f);
        c.LineTo(cx + s * 0.95f, cy);
        c.LineTo(cx - s * 0.72f, cy + s * 0.9f);
        c.ClosePath();
        // This is the same RGBA as TextInk, so the icon matches the dark label on the gold button.
        c.SetFillColor(new Color32(14, 20, 32, 255));
        c.Fill();
    }

    /// <summary>Globe/world outline in cyan.</summary>
    public static void DrawGlobeIcon(Canvas c, Rect r)
    {
        float cx = r.Min.X + r.Size.X * 0.5f;
        float cy = r.Min.Y + r.Size.Y * 0.5f;
        // Only the width is used, so a non-square rect gives a circle sized to its width. 0.42
        // leaves a margin for the 1.6 stroke; on a 16-unit box the radius is 6.72.
        float rad = r.Size.X * 0.42f;
        // This is the same RGBA as the Cyan token.
        c.SetStrokeColor(new Color32(74, 202, 255, 255));
        c.SetStrokeWidth(1.6f);
        // Each shape gets its own BeginPath/Stroke so earlier outlines are not stroked again with
        // the next one.
        c.BeginPath();
        c.Circle(cx, cy, rad);
        c.Stroke();
        c.BeginPath();
        c.MoveTo(cx - rad, cy);
        c.LineTo(cx + rad, cy);
        c.Stroke();
        c.BeginPath();
        // The narrow ellipse at 48% of the radius reads as a meridian. It shares the full vertical
        // radius so it meets the circle at top and bottom.
        c.Ellipse(cx, cy, rad * 0.48f, rad);
        c.Stroke();
    }
}
