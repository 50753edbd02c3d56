using GallaVio.Core;
using Raylib_cs;
using Xunit;

namespace Volli.Tests;

/// <summary>Points GameConfig's data directory at a fresh temp folder, as --data-dir does.</summary>
internal static class TempDataDir
{
    public const string Collection = "GameConfig data dir";

    public static string Use()
    {
        string dir = Path.Combine(Path.GetTempPath(), "volli-tests", Guid.NewGuid().ToString("N"));
        GameConfig.ConfigureStartup(dir, 0);
        return dir;
    }
}

[Collection(TempDataDir.Collection)]
public class SettingsTests
{
    [Fact]
    public void Settings_WithReboundKeyAndMouseButton_SaveAndLoadBackEqual()
    {
        string dir = TempDataDir.Use();
        var controls = KeyBindings.Default
            .WithRebind(HotkeyAction.Jump, InputBind.Key(KeyboardKey.K))
            .WithRebind(HotkeyAction.Set, InputBind.Mouse(MouseButton.Side));
        var gfx = new GraphicsSettings { FpsLimit = 240, Quality = GraphicsQuality.Low, Muted = true, Controls = controls };

        gfx.Save();
        var loaded = GraphicsSettings.Load();

        Assert.Equal(gfx, loaded);
        Assert.Equal(InputBind.Mouse(MouseButton.Side), loaded.EffectiveControls.Set);
        Assert.Equal(InputBind.Key(KeyboardKey.K), loaded.EffectiveControls.Jump);
        // Mouse(Left) carries its device, so it does not read back as the unbound default.
        Assert.Equal(InputBind.Mouse(MouseButton.Left), loaded.EffectiveControls.Hit);
        Assert.NotEqual(default, loaded.EffectiveControls.Hit);

        // An unreadable file falls back to the defaults and writes them back.
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{ not json");
        var fallback = GraphicsSettings.Load();
        Assert.Equal(KeyBindings.Default, fallback.EffectiveControls);
        Assert.Equal(new GraphicsSettings(), fallback);
        Assert.Equal(fallback, GraphicsSettings.Load());
    }

    [Fact]
    public void WithRebind_SwapsClashingBind_AndLeavesOthers()
    {
        var kb = KeyBindings.Default;

        // Set takes Space from Jump, so Jump gets Set's old E.
        var swapped = kb.WithRebind(HotkeyAction.Set, InputBind.Key(KeyboardKey.Space));
        Assert.Equal(InputBind.Key(KeyboardKey.Space), swapped.Set);
        Assert.Equal(InputBind.Key(KeyboardKey.E), swapped.Jump);
        Assert.Equal(kb.Hit, swapped.Hit);

        // Mouse buttons clash the same way: Dive takes Left Click from Hit.
        var mouse = kb.WithRebind(HotkeyAction.Dive, InputBind.Mouse(MouseButton.Left));
        Assert.Equal(InputBind.Mouse(MouseButton.Left), mouse.Dive);
        Assert.Equal(InputBind.Mouse(MouseButton.Right), mouse.Hit);

        // A free key moves no other action; the same key returns the same instance.
        var free = kb.WithRebind(HotkeyAction.Jump, InputBind.Key(KeyboardKey.K));
        Assert.Equal(kb with { Jump = InputBind.Key(KeyboardKey.K) }, free);
        Assert.Same(kb, kb.WithRebind(HotkeyAction.Jump, InputBind.Key(KeyboardKey.Space)));

        // Every listed action has its own distinct default bind.
        var binds = KeyBindings.AllActions.Select(e => kb.Get(e.Action)).ToList();
        Assert.Equal(binds.Count, binds.Distinct().Count());
        Assert.DoesNotContain(default(InputBind), binds);
        Assert.Equal(default, kb.Get((HotkeyAction)999));
    }

    [Theory]
    [InlineData(KeyboardKey.W, "W")]
    [InlineData(KeyboardKey.Space, "Space")]
    [InlineData(KeyboardKey.LeftShift, "L-Shift")]
    [InlineData(KeyboardKey.RightControl, "R-Ctrl")]
    [InlineData(KeyboardKey.One, "1")]
    [InlineData(KeyboardKey.F11, "F11")]
    [InlineData(KeyboardKey.Kp7, "Num 7")]
    [InlineData(KeyboardKey.Tab, "Tab")]
    public void FormatLabel_Keys(KeyboardKey key, string label) =>
        Assert.Equal(label, InputBind.Key(key).FormatLabel());

    [Theory]
    [InlineData(MouseButton.Left, "Left Click")]
    [InlineData(MouseButton.Right, "Right Click")]
    [InlineData(MouseButton.Middle, "Middle Click")]
    public void FormatLabel_MouseButtons(MouseButton button, string label) =>
        Assert.Equal(label, InputBind.Mouse(button).FormatLabel());

    [Fact]
    public void FormatLabel_Unbound_DoesNotThrow() =>
        Assert.Equal("Unbound", default(InputBind).FormatLabel());

    [Fact]
    public void Shop_BuyingSkin_ChargesItsCardPrice_AndEquipsIt()
    {
        TempDataDir.Use();
        // The locker's cards come from PlayerProfile.Skins; a click buys or equips the card's id.
        foreach (CosmeticSkinDef card in PlayerProfile.Skins)
        {
            var profile = new PlayerProfile { AeroCoins = 1000 };
            bool owned = profile.UnlockedSkins.Contains(card.Id);
            Assert.True(profile.TryBuyOrEquipSkin(card.Id));
            Assert.Equal(1000 - (owned ? 0 : card.Cost), profile.AeroCoins);
            Assert.Equal(card.Id, profile.EquippedSkin);
            // The characters are drawn with what GetSkin returns for the id.
            Assert.Equal(card, PlayerProfile.GetSkin(card.Id));
        }

        var bought = PlayerProfile.Load();
        Assert.Equal(PlayerProfile.Skins[^1].Id, bought.EquippedSkin);
        Assert.Equal(1000 - PlayerProfile.Skins[^1].Cost, bought.AeroCoins);

        // An unreadable profile gives a fresh one and is kept aside, not lost.
        string path = Path.Combine(GameConfig.DataDirectory, "profile.json");
        File.WriteAllText(path, "{ \"AeroCoins\": 9");
        Assert.NotEqual(bought.AeroCoins, PlayerProfile.Load().AeroCoins);
        Assert.Equal("{ \"AeroCoins\": 9", File.ReadAllText(path + ".bak"));

        // Short of the price nothing changes.
        var poor = new PlayerProfile { AeroCoins = 100 };
        Assert.False(poor.TryBuyOrEquipSkin(AeroSkinId.GoldenSun));
        Assert.Equal((100, AeroSkinId.SkyAqua), (poor.AeroCoins, poor.EquippedSkin));
        Assert.DoesNotContain(AeroSkinId.GoldenSun, poor.UnlockedSkins);
    }
}
