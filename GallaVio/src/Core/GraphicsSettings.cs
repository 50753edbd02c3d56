/*
 * Keeps display, audio and control preferences as an immutable record, changed through copies made
 * by the cycle methods and persisted as JSON under the game's data directory. Load reads that file
 * through the source-generated serializer context. If the file is missing, unreadable or
 * deserializes to null, Load builds defaults, muting instance number 2, and writes them back. Save
 * and Load swallow every exception, so a failed read or write leaves the game running on in-memory
 * values.
 */
using System;
using System.IO;
using System.Text.Json;

namespace GallaVio.Core;

public sealed record GraphicsSettings
{
    /// <summary>
    /// A limit of 0 means no cap, which FpsLabel shows as Unlimited, and CycleFps steps through the
    /// presets in this order.
    /// </summary>
    public static readonly int[] FpsPresets = { 60, 120, 144, 240, 0 };

    public int FpsLimit { get; init; } = 144;
    public bool VSync { get; init; } = false;
    public GraphicsQuality Quality { get; init; } = GraphicsQuality.High;
    public bool Fullscreen { get; init; } = false;
    public bool ShowFps { get; init; } = false;
    public bool Muted { get; init; }
    public KeyBindings? Controls { get; init; } = new();

    /// <summary>Never null — legacy settings files fall back to <see cref="KeyBindings.Default"/>.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public KeyBindings EffectiveControls => Controls ?? KeyBindings.Default;

    public string FpsLabel => FpsLimit > 0 ? $"{FpsLimit} FPS" : "Unlimited";

    public GraphicsSettings CycleFps(int delta)
    {
        var idx = Array.IndexOf(FpsPresets, FpsLimit);
        if (idx < 0) idx = 2; // default 144 if value not in preset
        // Adding Length keeps a delta of -1 non-negative before the modulo, for example index 0
        // gives (0 - 1 + 5) % 5 = 4, the unlimited preset.
        idx = (idx + delta + FpsPresets.Length) % FpsPresets.Length;
        return this with { FpsLimit = FpsPresets[idx] };
    }

    public GraphicsSettings CycleQuality(int delta)
    {
        // Wraps over three quality values, and the +3 keeps a delta of -1 from going negative.
        var q = ((int)Quality + delta + 3) % 3;
        return this with { Quality = (GraphicsQuality)q };
    }

    // ── Persistence ─────────────────────────────────────────────────────

    private static string SettingsPath => Path.Combine(GameConfig.DataDirectory, "settings.json");

    public static GraphicsSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                var loaded = JsonSerializer.Deserialize(json, AppJsonContext.Default.GraphicsSettings);
                if (loaded is not null) return loaded;
            }
        }
        catch { /* ignore */ }
        var defaults = new GraphicsSettings { Muted = GameConfig.InstanceNumber == 2 };
        defaults.Save();
        return defaults;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(GameConfig.DataDirectory);
            var json = JsonSerializer.Serialize(this, AppJsonContext.Default.GraphicsSettings);
            File.WriteAllText(SettingsPath, json);
        }
        catch { /* ignore */ }
    }
}
