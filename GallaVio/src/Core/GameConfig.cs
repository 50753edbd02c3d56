/*
 * Holds fixed window, court, ball, player and timing constants, plus a version string and data
 * directory resolved when the type is first used. ConfigureStartup can replace that directory, so
 * it must run before anything reads DataDirectory.
 */
using System;
using System.IO;
using System.Reflection;

namespace GallaVio.Core;

public static class GameConfig
{
    public const int DefaultWidth = 1440;
    public const int DefaultHeight = 840;
    public const string WindowTitle = "volli — beach volleyball";

    /// <summary>Current build version from the assembly (informational), e.g. "1.0.0".</summary>
    public static string AppVersion { get; } = ResolveAppVersion();

    /// <summary>
    /// Stored as given and 0 until ConfigureStartup runs; nothing here checks its range.
    /// </summary>
    public static int InstanceNumber { get; private set; }

    /// <summary>Base folder for profile/settings.</summary>
    public static string DataDirectory { get; private set; } = ResolveDefaultDataDir();

    /// <summary>
    /// A custom directory is made absolute against the current working directory. Legacy save files
    /// are migrated only for the default location. Creation and migration errors are swallowed, so
    /// the directory may still be missing.
    /// </summary>
    public static void ConfigureStartup(string? customDataDir, int instanceNumber)
    {
        InstanceNumber = instanceNumber;
        var usingDefault = string.IsNullOrWhiteSpace(customDataDir);
        if (!usingDefault)
            DataDirectory = Path.GetFullPath(customDataDir!);
        try
        {
            Directory.CreateDirectory(DataDirectory);
            if (usingDefault)
                MigrateLegacySaveFiles(DataDirectory);
        }
        catch
        {
        }
    }

    private static string ResolveAppVersion()
    {
        // Prefers the informational version, then the three-part assembly version, then "1.0.0".
        var info = typeof(GameConfig).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(info))
            info = typeof(GameConfig).Assembly.GetName().Version?.ToString(3);
        if (string.IsNullOrWhiteSpace(info))
            return "1.0.0";
        // Strip any embedded build metadata suffix the SDK may append (e.g. "+githash").
        var plus = info.IndexOf('+');
        // A plus at index 0 is left in place, since cutting there would return an empty string.
        return plus > 0 ? info[..plus] : info;
    }

    private static string ResolveDefaultDataDir()
    {
        try
        {
            // Yields LocalApplicationData/volli/data; an empty folder path or an exception falls
            // back to a "data" folder beside the application.
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(local))
                return Path.Combine(local, "volli", "data");
        }
        catch
        {
        }

        return Path.Combine(AppContext.BaseDirectory, "data");
    }

    /// <summary>Moves profile.json/settings.json from the legacy <c>%LOCALAPPDATA%\volli</c> root
    /// into <c>%LOCALAPPDATA%\volli\data</c> if new files are absent.</summary>
    private static void MigrateLegacySaveFiles(string targetDataDir)
    {
        // The parent of the data folder is the legacy root that held the old files.
        var parent = Path.GetDirectoryName(targetDataDir);
        if (string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent))
            return;
        foreach (var name in new[] { "profile.json", "settings.json" })
        {
            var oldPath = Path.Combine(parent, name);
            var newPath = Path.Combine(targetDataDir, name);
            // Existing files in the new folder are never overwritten.
            if (!File.Exists(oldPath) || File.Exists(newPath))
                continue;
            try
            {
                File.Move(oldPath, newPath);
            }
            catch
            {
                try
                {
                    // If the move fails, a copy is tried, leaving the old file in place.
                    File.Copy(oldPath, newPath);
                }
                catch
                {
                }
            }
        }
    }

    // Court — real beach volleyball is 9 x 18 m
    public const float CourtHalfWidth = 4.5f;    // x: -4.5..4.5
    public const float CourtHalfLength = 9.0f;    // z: -9..9
    public const float AttackLineZ = 3.0f;
    public const float ApronWidth = 4.0f;
    public const float ApronLength = 4.5f;

    // Net / posts
    public const float NetHalfWidth = 4.75f; // slightly > court half so net extends past lines
    public const float NetTopY = 2.38f;
    public const float NetBottomY = 1.38f;
    public const float NetThickness = 0.08f;
    public const float PostX = 4.9f;
    public const float PostHeight = 2.55f;
    public const float AntennaHeight = 0.72f;

    // Ball
    public const float BallRadius = 0.24f;
    public const float BallGravity = 11.8f;
    public const float BallAirDrag = 0.055f;
    public const float BallBounceRestitution = 0.68f;
    public const float NetRestitution = 0.34f;
    public const float BallMagnusStrength = 0.075f;

    // Player
    public const float PlayerRadius = 0.42f;
    public const float PlayerHeight = 1.85f;
    public const float PlayerMoveSpeed = 7.4f;
    public const float PlayerSprintSpeed = 9.6f;
    public const float PlayerAccel = 36f;
    public const float PlayerAirAccel = 14f;
    public const float PlayerJumpVel = 8.0f;
    public const float PlayerGravity = 20.5f;

    public const float DiveSpeed = 11.4f;
    public const float DiveDuration = 0.36f;
    public const float DiveRecovery = 0.14f;
    public const float DiveCooldown = 0.9f;
    public const float StaminaDrainPerSec = 0.34f;
    public const float StaminaRegenPerSec = 0.32f;

    // Hit windows
    public const float GroundHitRadius = 1.48f;
    public const float GroundHitMaxY = 2.55f;
    public const float AirHitRadius = 1.62f;
    public const float DiveHitRadius = 1.95f;
    public const float BlockNetDistance = 1.4f;
    public const float BlockReachRadius = 1.5f;
    public const float HitBufferTime = 0.18f;
    public const float JumpBufferTime = 0.24f;
    public const float PlayerHitCooldown = 0.24f;
    public const int MaxTouchesPerSide = 3;
    public const float PointCelebrationDuration = 1.75f;
    public const float ServeTossApex = 3.25f;

    /// <summary>
    /// 120 simulation steps per second, about 8.33 ms each.
    /// </summary>
    public const float FixedDt = 1.0f / 120.0f;
}
