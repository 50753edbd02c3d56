/*
 * Lays out a modal "locker" screen through the PaperUI builder: a full-screen scrim that centres a
 * fixed 710 by 526 glass panel holding a header, a two-segment tab switcher, a body and a Done
 * button. The header shows level, title and XP progress beside the coin balance. The body shows
 * either cosmetic grids (skins, headwear, ball trails) or career stats and achievements. Cosmetic
 * cards call PlayerProfile purchase-or-equip methods from their click handlers, and the Done
 * button only sets a flag on the caller's frame result. The only state kept between Build calls is
 * the selected tab index.
 */
using System;
using Alvavel.PaperUI;
using Alvavel.PaperUI.Events;
using Alvavel.PaperUI.LayoutEngine;
using GallaVio.Audio;
using GallaVio.Core;
using Vec = Alvavel.Vector;

namespace GallaVio.Rendering.UI;

/// <summary>The locker: Style & Gear (skins, headwear, ball trail) and Career (achievements).</summary>
public sealed class ProfileShopView
{
    /// <summary>
    /// Written only by the tab switcher callback and read by the body branch, which tests for 0
    /// alone, so any other value shows the Career tab.
    /// </summary>
    private int _activeTab; // 0 = Style & Gear, 1 = Career.

    /// <summary>
    /// The nested using blocks mark where each container's children start and end, so the code's
    /// nesting is the element hierarchy. Closing the modal is left to the caller: Done only sets
    /// res.CloseModal.
    /// </summary>
    public void Build(PaperUiHost host, PlayerProfile profile, SoundSynth audio, UiFrameResult res)
    {
        var ui = host.UI;

        // The backdrop fills the host at 100 percent both ways and centres its single child, the
        // modal column opened by the next using.
        using (ui.Box("LockerBackdrop").Size(UnitValue.Percentage(100), UnitValue.Percentage(100))
                   .BackgroundColor(PaperStyle.Scrim).AlignItems(LayoutAlignment.Center).JustifyContent(LayoutJustification.Center).Enter())
        using (ui.Column("LockerModal").Width(UnitValue.Pixels(710)).Height(UnitValue.Pixels(526))
                   .Padding(UnitValue.Pixels(26), UnitValue.Pixels(22)).Gap(14)
                   .ApplyGlassPanel(18, 20).Enter())
        {
            // ---- Header: title, profile summary and the coin purse ----
            using (ui.Row("Header").Height(UnitValue.Pixels(46)).AlignItems(LayoutAlignment.Center).Enter())
            {
                // The title column stretches to take the row's leftover width, which pushes the
                // auto-sized coin pill to the right edge.
                using (ui.Column("TitleCol").Width(UnitValue.Stretch()).Height(UnitValue.Auto).Gap(4).Enter())
                {
                    ui.Box("Title").Height(UnitValue.Pixels(24)).Text("Locker", host.FontBold)
                        .FontSize(24).TextColor(PaperStyle.TextLight).Alignment(TextAlignment.Left);
                    // With Level 5, 120 XP into the level and 300 needed, this reads "Lv.5 <title>
                    // · 120/300 XP".
                    ui.Box("Sub").Height(UnitValue.Pixels(16))
                        .Text($"Lv.{profile.Level} {profile.PlayerTitle} · {profile.XpIntoLevel}/{profile.XpForNextLevel} XP", host.FontRegular)
                        .FontSize(13).TextColor(PaperStyle.TextMuted).Alignment(TextAlignment.Left);
                }

                // Auto width lets the pill grow with the number of digits in the balance; the fill
                // and border are the same gold at low and medium alpha.
                ui.Box("CoinsPill").Width(UnitValue.Auto).Height(UnitValue.Pixels(32))
                    .Padding(UnitValue.Pixels(14), UnitValue.Pixels(0)).Rounded(16)
                    .BackgroundColor(PaperStyle.Rgba(255, 192, 54, 28)).BorderWidth(1).BorderColor(PaperStyle.Rgba(255, 192, 54, 95))
                    .Text($"{profile.AeroCoins} Coins", host.FontBold).FontSize(14.5f).TextColor(PaperStyle.Gold).Alignment(TextAlignment.Center);
            }

            // ---- Tab switcher ----
            using (ui.Box("TabWrap").Width(UnitValue.Pixels(330)).Height(UnitValue.Pixels(36)).Enter())
                PaperStyle.SegmentedTabs(host, "ShopTabs", new[] { "Style & Gear", $"Career ({profile.UnlockedAchievements.Count}/{PlayerProfile.AllAchievements.Length})" },
                    _activeTab, idx => { _activeTab = idx; audio.Play(SoundEvent.UiClick, 0.7f); }, 36);

            // ---- Scrollable-free body: the active tab ----
            using (ui.Column("Body").Height(UnitValue.Stretch()).Gap(12).Enter())
            {
                // Only the active tab's elements are declared, so the other tab's cards and rows
                // do not exist in this build.
                if (_activeTab == 0)
                    BuildStyleTab(host, profile, audio);
                else
                    BuildCareerTab(host, profile);
            }

            // ---- Footer: Done ----
            using (ui.Row("Footer").Height(UnitValue.Pixels(38)).JustifyContent(LayoutJustification.End).Enter())
            using (ui.Box("DoneWrap").Width(UnitValue.Pixels(130)).Height(UnitValue.Pixels(38)).Enter())
                PaperStyle.PrimaryButton(host, "DoneBtn", "Done", () => res.CloseModal = true, height: 38, fontSize: 15);
        }
    }

    /// <summary>
    /// Builds three sections, each a heading plus a grid. For every catalogue item it reads
    /// unlocked and equipped from the profile and hands both to BuildCosmeticCard along with a
    /// click closure for that item.
    /// </summary>
    private static void BuildStyleTab(PaperUiHost host, PlayerProfile profile, SoundSynth audio)
    {
        var ui = host.UI;

        // ---- Skins ----
        ui.Box("SecSkins").Height(UnitValue.Pixels(16)).Text("Skins", host.FontBold)
            .FontSize(13.5f).TextColor(PaperStyle.TextMuted);
        using (ui.Grid("SkinsGrid").Columns(4).Height(UnitValue.Auto).Gap(10).LineGap(10).Enter())
        {
            for (var i = 0; i < PlayerProfile.Skins.Length; i++)
            {
                // s is declared inside the loop body, so each card's closure captures its own skin
                // rather than a shared loop variable.
                var s = PlayerProfile.Skins[i];
                // Unlocked and equipped are computed separately; BuildCosmeticCard gives equipped
                // priority when it picks the chip text and colours.
                var unlocked = profile.UnlockedSkins.Contains(s.Id);
                var equipped = profile.EquippedSkin == s.Id;
                BuildCosmeticCard(host, $"skin_{i}", s.Name, unlocked, equipped, s.Cost,
                    swatchColor: Vec.Color.FromBytes(s.BodyColor.R, s.BodyColor.G, s.BodyColor.B),
                    onClick: () =>
                    {
                        // Whatever the profile method returns picks the sound: true plays UiClick
                        // and false plays UiHover, both at 0.65 volume.
                        var bought = profile.TryBuyOrEquipSkin(s.Id);
                        audio.Play(bought ? SoundEvent.UiClick : SoundEvent.UiHover, 0.65f);
                    });
            }
        }

        // ---- Headwear ----
        ui.Box("SecHats").Height(UnitValue.Pixels(16)).Text("Headwear", host.FontBold)
            .FontSize(13.5f).TextColor(PaperStyle.TextMuted);
        using (ui.Grid("HatsGrid").Columns(3).Height(UnitValue.Auto).Gap(10).LineGap(10).Enter())
        {
            for (var i = 0; i < PlayerProfile.Hats.Length; i++)
            {
                var h = PlayerProfile.Hats[i];
                var unlocked = profile.UnlockedHats.Contains(h.Id);
                var equipped = profile.EquippedHat == h.Id;
                // Hats pass a null swatch, so their cards show no colour circle, and they sit
                // three to a row instead of four.
                BuildCosmeticCard(host, $"hat_{i}", h.Name, unlocked, equipped, h.Cost, null,
                    onClick: () =>
                    {
                        var bought = profile.TryBuyOrEquipHat(h.Id);
                        audio.Play(bought ? SoundEvent.UiClick : SoundEvent.UiHover, 0.65f);
                    });
            }
        }

        // ---- Ball trail ----
        ui.Box("SecBalls").Height(UnitValue.Pixels(16)).Text("Ball Trail", host.FontBold)
            .FontSize(13.5f).TextColor(PaperStyle.TextMuted);
        using (ui.Grid("BallsGrid").Columns(4).Height(UnitValue.Auto).Gap(10).LineGap(10).Enter())
        {
            for (var i = 0; i < PlayerProfile.Balls.Length; i++)
            {
                var b = PlayerProfile.Balls[i];
                var unlocked = profile.UnlockedBalls.Contains(b.Id);
                var equipped = profile.EquippedBall == b.Id;
                // The swatch takes only the R, G and B bytes of the trail's primary colour; its
                // alpha channel is not passed on.
                BuildCosmeticCard(host, $"ball_{i}", b.Name, unlocked, equipped, b.Cost,
                    swatchColor: Vec.Color.FromBytes(b.PrimaryTrail.R, b.PrimaryTrail.G, b.PrimaryTrail.B),
                    onClick: () =>
                    {
                        var bought = profile.TryBuyOrEquipBall(b.Id);
                        audio.Play(bought ? SoundEvent.UiClick : SoundEvent.UiHover, 0.65f);
                    });
            }
        }
    }

    /// <summary>One cosmetic tile: optional color swatch, name, and an "Equipped"/"Owned"/price chip.</summary>
    private static void BuildCosmeticCard(PaperUiHost host, string id, string name, bool unlocked, bool equipped, int cost, Vec.Color? swatchColor, Action onClick)
    {
        // The state chooses the look, with equipped first, then unlocked, then locked. An owned
        // but unequipped item gets the plain card background, a faint border and a mint "Owned"
        // chip. A locked item costing 250 shows "250 Coins" in gold.
        var ui = host.UI;
        var bg = equipped ? PaperStyle.Rgba(74, 202, 255, 28) : PaperStyle.CardBg;
        var border = equipped ? PaperStyle.Cyan : PaperStyle.Rgba(255, 255, 255, 20);
        var chip = equipped ? "Equipped" : unlocked ? "Owned" : $"{cost} Coins";
        var chipColor = equipped ? PaperStyle.Cyan : unlocked ? PaperStyle.Mint : PaperStyle.Gold;

        // Every card is built by the same call, so the string id ("skin_3", "hat_0", "ball_1") is
        // what tells sibling cards apart. Keep those strings distinct per
        // grid, or hover transitions and clicks may land on the wrong tile.
        using (ui.Row(id).Height(UnitValue.Pixels(48)).Padding(UnitValue.Pixels(10), UnitValue.Pixels(0)).Gap(9).AlignItems(LayoutAlignment.Center)
                   .Rounded(10).BackgroundColor(bg).BorderWidth(equipped ? 1.5f : 1).BorderColor(border).Cursor(PaperCursor.Pointer)
                   .Transition(GuiProp.BackgroundColor, 0.14f, PaperStyle.EaseOutCubic)
                   .Transition(GuiProp.ScaleX, 0.12f, PaperStyle.EaseOutCubic)
                   .Transition(GuiProp.ScaleY, 0.12f, PaperStyle.EaseOutCubic)
                   .Hovered.BackgroundColor(equipped ? PaperStyle.Rgba(74, 202, 255, 38) : PaperStyle.CardHover).Scale(1.02f).End()
                   .OnClick(_ => onClick())
                   .Enter())
        {
            // The swatch and info column are marked non-interactable, and only the row carries the
            // OnClick handler and hover style.
            if (swatchColor.HasValue)
                ui.Box("Swatch").Size(UnitValue.Pixels(20))
                    .Rounded(10).BackgroundColor(swatchColor.Value).BorderWidth(1).BorderColor(PaperStyle.Rgba(255, 255, 255, 110))
                    .HookToParent().IsNotInteractable();

            using (ui.Column("Info").Width(UnitValue.Stretch()).Height(UnitValue.Auto).Gap(2)
                       .HookToParent().IsNotInteractable().Enter())
            {
                // TextTruncate keeps long item names within the stretched column width instead of
                // widening the card.
                ui.Box("Name").Height(UnitValue.Pixels(16)).Text(name, host.FontBold)
                    .FontSize(13.5f).TextColor(PaperStyle.TextLight).TextTruncate(true).Alignment(TextAlignment.Left).HookToParent();
                ui.Box("Status").Height(UnitValue.Pixels(14)).Text(chip, host.FontBold)
                    .FontSize(12).TextColor(chipColor).Alignment(TextAlignment.Left).HookToParent();
            }
        }
    }

    /// <summary>
    /// Read-only: it builds a lifetime stats strip and a two-column achievement grid, with no click
    /// handlers, which is why it takes no audio.
    /// </summary>
    private static void BuildCareerTab(PaperUiHost host, PlayerProfile profile)
    {
        var ui = host.UI;

        // ---- Lifetime stats strip ----
        var stats = $"Wins {profile.MatchesWon}/{profile.MatchesPlayed}   ·   Cups {profile.CupsWon}   ·   " +
                    $"Spikes {profile.TotalSpikes}   ·   Blocks {profile.TotalBlocks}   ·   " +
                    $"Aces {profile.TotalAces}   ·   Best {profile.FastestShotKmh:0} km/h";
        // The "0" format in the stats string rounds the fastest shot to a whole number, so 87.6
        // km/h shows as 88.
        ui.Box("CareerStrip").Height(UnitValue.Pixels(36)).Rounded(10).BackgroundColor(PaperStyle.CardBg)
            .Text(stats, host.FontBold).FontSize(13.5f).TextColor(PaperStyle.TextLight).Alignment(TextAlignment.Center);

        // ---- Achievement grid (2 columns) ----
        using (ui.Grid("AchGrid").Columns(2).Height(UnitValue.Auto).Gap(10).LineGap(8).Enter())
        {
            // Achievements appear in catalogue order, two per row. The tab label's count uses the
            // same catalogue length.
            for (var i = 0; i < PlayerProfile.AllAchievements.Length; i++)
            {
                var a = PlayerProfile.AllAchievements[i];
                var unlocked = profile.UnlockedAchievements.Contains(a.Id);
                var bg = unlocked ? PaperStyle.Rgba(255, 192, 54, 22) : PaperStyle.CardBg;
                var border = unlocked ? PaperStyle.Rgba(255, 192, 54, 130) : PaperStyle.Rgba(255, 255, 255, 18);

                // Row ids come from the index, as with the cosmetic cards, so each row's id stays
                // distinct within the grid.
                using (ui.Row($"ach_{i}").Height(UnitValue.Pixels(48))
                           .Padding(UnitValue.Pixels(12), UnitValue.Pixels(0)).Gap(10).AlignItems(LayoutAlignment.Center)
                           .Rounded(10).BackgroundColor(bg).BorderWidth(1).BorderColor(border).Enter())
                {
                    // The status dot is gold once unlocked and a faint white otherwise.
                    ui.Box("Dot").Size(UnitValue.Pixels(10)).Rounded(5)
                        .BackgroundColor(unlocked ? PaperStyle.Gold : PaperStyle.Rgba(255, 255, 255, 36));
                    using (ui.Column("TextCol").Width(UnitValue.Stretch()).Height(UnitValue.Auto).Gap(2).Enter())
                    {
                        ui.Box("T").Height(UnitValue.Pixels(16)).Text(a.Title, host.FontBold)
                            .FontSize(14).TextColor(unlocked ? PaperStyle.Gold : PaperStyle.TextLight).Alignment(TextAlignment.Left);
                        ui.Box("D").Height(UnitValue.Pixels(14)).Text(a.Description, host.FontRegular)
                            .FontSize(12).TextColor(PaperStyle.TextMuted).TextTruncate(true).Alignment(TextAlignment.Left);
                    }
                    // A locked achievement shows its coin reward, for example "+50" in gold, and
                    // an unlocked one shows "Done" in mint.
                    ui.Box("Rew").Width(UnitValue.Auto).Height(UnitValue.Pixels(18))
                        .Text(unlocked ? "Done" : $"+{a.CoinReward}", host.FontBold).FontSize(12.5f)
                        .TextColor(unlocked ? PaperStyle.Mint : PaperStyle.Gold).Alignment(TextAlignment.Right);
                }
            }
        }
    }
}
