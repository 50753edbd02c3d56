/*
 * Keeps one player's saved progress (coins, XP, cosmetics, career stats and achievements) and the
 * fixed catalogs of skins, hats, balls and achievements. Load reads the JSON profile or builds and
 * saves a fresh one. Purchases and match results change the profile in memory, then call Save so
 * the file stays current. RecordMatchCompleted folds one match into the career totals first and
 * then checks achievements, so career thresholds include that match. TryUnlock credits each
 * achievement's rewards only once per profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace GallaVio.Core;

public sealed class PlayerProfile
{
    /// <summary>
    /// Default name gets a number from 100 to 998, because the upper bound of Next is exclusive.
    /// </summary>
    public string Username { get; set; } = $"PLAYER_{System.Random.Shared.Next(100, 999)}";
    public int AeroCoins { get; set; } = 150;
    public int Xp { get; set; } = 0;

    public AeroSkinId EquippedSkin { get; set; } = AeroSkinId.SkyAqua;
    public AeroHatId EquippedHat { get; set; } = AeroHatId.LeafSprout;
    public BallStyleId EquippedBall { get; set; } = BallStyleId.ClassicAqua;

    public HashSet<AeroSkinId> UnlockedSkins { get; set; } = new() { AeroSkinId.SkyAqua, AeroSkinId.EmeraldMint };
    public HashSet<AeroHatId> UnlockedHats { get; set; } = new() { AeroHatId.LeafSprout, AeroHatId.WaterDroplet };
    public HashSet<BallStyleId> UnlockedBalls { get; set; } = new() { BallStyleId.ClassicAqua };
    public HashSet<string> UnlockedAchievements { get; set; } = new();

    public int MatchesPlayed { get; set; } = 0;
    public int MatchesWon { get; set; } = 0;
    public int CupsWon { get; set; } = 0;
    public int TotalSpikes { get; set; } = 0;
    public int TotalBlocks { get; set; } = 0;
    public int TotalAces { get; set; } = 0;
    public int TotalDigs { get; set; } = 0;
    public int BestRally { get; set; } = 0;
    public float FastestShotKmh { get; set; } = 0f;

    /// <summary>
    /// Each level takes a flat 250 XP, e.g. Xp 600 gives Level 1 + 2 = 3 and XpIntoLevel 100.
    /// </summary>
    public int Level => 1 + (Xp / XpForNextLevel);
    public int XpIntoLevel => Xp % XpForNextLevel;
    public int XpForNextLevel => 250;

    /// <summary>
    /// Arms are tested top-down, so Level 3 falls into "&lt;= 4" and gives "Sand Striker"; anything
    /// above 15 is "Sun Sovereign".
    /// </summary>
    public string PlayerTitle => Level switch
    {
        <= 2 => "Beach Rookie",
        <= 4 => "Sand Striker",
        <= 7 => "Beach Setter",
        <= 10 => "Coast Vanguard",
        <= 15 => "Breeze Ace",
        _ => "Sun Sovereign"
    };

    /// <summary>
    /// Entries are looked up by GetSkin through the enum's integer value, so array order matters;
    /// the two zero-cost entries match the skins unlocked by default.
    /// </summary>
    public static readonly CosmeticSkinDef[] Skins = new[]
    {
        new CosmeticSkinDef(AeroSkinId.SkyAqua, "Sky Aqua", 0, new Raylib_cs.Color(22, 184, 255, 255), new Raylib_cs.Color(8, 74, 144, 255)),
        new CosmeticSkinDef(AeroSkinId.EmeraldMint, "Emerald Mint", 0, new Raylib_cs.Color(36, 228, 156, 255), new Raylib_cs.Color(10, 94, 66, 255)),
        new CosmeticSkinDef(AeroSkinId.SunsetCoral, "Sunset Coral", 120, new Raylib_cs.Color(255, 92, 118, 255), new Raylib_cs.Color(120, 18, 42, 255)),
        new CosmeticSkinDef(AeroSkinId.CyberViolet, "Cyber Violet", 160, new Raylib_cs.Color(156, 98, 255, 255), new Raylib_cs.Color(52, 18, 128, 255)),
        new CosmeticSkinDef(AeroSkinId.GoldenSun, "Golden Sun", 280, new Raylib_cs.Color(255, 196, 38, 255), new Raylib_cs.Color(122, 68, 8, 255)),
        new CosmeticSkinDef(AeroSkinId.CrystalFrost, "Crystal Frost", 320, new Raylib_cs.Color(210, 244, 255, 255), new Raylib_cs.Color(28, 92, 148, 255)),
        new CosmeticSkinDef(AeroSkinId.BubblegumPink, "Bubblegum Pink", 200, new Raylib_cs.Color(255, 116, 212, 255), new Raylib_cs.Color(118, 20, 88, 255)),
        new CosmeticSkinDef(AeroSkinId.CobaltLagoon, "Cobalt Lagoon", 220, new Raylib_cs.Color(36, 118, 255, 255), new Raylib_cs.Color(10, 32, 110, 255))
    };

    public static readonly CosmeticHatDef[] Hats = new[]
    {
        new CosmeticHatDef(AeroHatId.LeafSprout, "Leaf Sprout", 0),
        new CosmeticHatDef(AeroHatId.WaterDroplet, "Droplet Orb", 0),
        new CosmeticHatDef(AeroHatId.BubbleHalo, "Bubble Halo", 140),
        new CosmeticHatDef(AeroHatId.AeroVisor, "Sun Visor", 190),
        new CosmeticHatDef(AeroHatId.TwinAntennae, "Twin Antennae", 240),
        new CosmeticHatDef(AeroHatId.GoldenCrown, "Golden Crown", 380)
    };

    public static readonly CosmeticBallDef[] Balls = new[]
    {
        new CosmeticBallDef(BallStyleId.ClassicAqua, "Aqua Beachball", 0, new Raylib_cs.Color(64, 224, 255, 220), new Raylib_cs.Color(210, 248, 255, 220)),
        new CosmeticBallDef(BallStyleId.TropicalSunset, "Tropical Flare", 160, new Raylib_cs.Color(255, 142, 58, 225), new Raylib_cs.Color(255, 228, 88, 225)),
        new CosmeticBallDef(BallStyleId.EmeraldEco, "Emerald Breeze", 210, new Raylib_cs.Color(62, 245, 158, 225), new Raylib_cs.Color(185, 255, 220, 225)),
        new CosmeticBallDef(BallStyleId.PrismaticGold, "Prismatic Gold", 320, new Raylib_cs.Color(255, 214, 58, 235), new Raylib_cs.Color(142, 246, 255, 235))
    };

    /// <summary>
    /// Ids here must match the strings passed to TryUnlock; the last two numbers are the coin
    /// reward and the XP reward.
    /// </summary>
    public static readonly AchievementDef[] AllAchievements = new[]
    {
        new AchievementDef("first_win", "First Splash", "Win your first match", 80, 100),
        new AchievementDef("spike_master", "Thunder Spiker", "Land 15 career spikes", 100, 120),
        new AchievementDef("speed_demon", "Sonic Boom", "Hit a spike over 88 km/h", 120, 140),
        new AchievementDef("iron_wall", "Glass Wall", "Score 3 roof blocks in a single match", 120, 150),
        new AchievementDef("service_ace", "Service Ace", "Score 5 career service aces", 100, 120),
        new AchievementDef("pancake_chef", "Pancake Master", "Pull off 5 diving saves", 110, 130),
        new AchievementDef("marathon_rally", "Endless Breeze", "Complete a rally of 12+ hits", 130, 150),
        new AchievementDef("ace_slayer", "Ace Conqueror", "Defeat the AI on Ace difficulty", 180, 220),
        new AchievementDef("cup_champion", "Beach Cup Champ", "Win the 3-round Beach Cup Tournament", 250, 300),
        new AchievementDef("collector", "Beach Stylist", "Unlock 5 cosmetics in the Locker", 150, 180)
    };

    private static string ProfilePath => Path.Combine(GameConfig.DataDirectory, "profile.json");

    public static PlayerProfile Load()
    {
        try
        {
            if (File.Exists(ProfilePath))
            {
                var json = File.ReadAllText(ProfilePath);
                // A file that parses to null is not treated as an error and falls through to
                // building a fresh profile.
                var parsed = JsonSerializer.Deserialize(json, AppJsonContext.Default.PlayerProfile);
                if (parsed is not null)
                {
                    // Re-adds the free starter cosmetics so a saved set without them still owns
                    // them; HashSet.Add does nothing if they are already present.
                    parsed.UnlockedSkins.Add(AeroSkinId.SkyAqua);
                    parsed.UnlockedSkins.Add(AeroSkinId.EmeraldMint);
                    parsed.UnlockedHats.Add(AeroHatId.LeafSprout);
                    parsed.UnlockedHats.Add(AeroHatId.WaterDroplet);
                    parsed.UnlockedBalls.Add(BallStyleId.ClassicAqua);
                    return parsed;
                }
            }
        }
        // An unreadable profile is copied aside before the fresh one is saved over it.
        catch { try { File.Copy(ProfilePath, ProfilePath + ".bak", true); } catch { } }

        // Reached when the file is missing, parses to null or throws; instance 1 and 2 get fixed
        // names, and instance 2 starts in the green skin and droplet hat.
        var fresh = new PlayerProfile
        {
            Username = GameConfig.InstanceNumber == 1 ? "PLAYER_1" : (GameConfig.InstanceNumber == 2 ? "PLAYER_2" : $"PLAYER_{System.Random.Shared.Next(100, 999)}"),
            EquippedSkin = GameConfig.InstanceNumber == 2 ? AeroSkinId.EmeraldMint : AeroSkinId.SkyAqua,
            EquippedHat = GameConfig.InstanceNumber == 2 ? AeroHatId.WaterDroplet : AeroHatId.LeafSprout
        };
        // Writing the fresh profile replaces any unreadable file, which is why the copy to .bak
        // happens first.
        fresh.Save();
        return fresh;
    }

    public void Save()
    {
        // Any error while writing is swallowed, so a failed save leaves only the in-memory profile
        // changed.
        try
        {
            Directory.CreateDirectory(GameConfig.DataDirectory);
            var json = JsonSerializer.Serialize(this, AppJsonContext.Default.PlayerProfile);
            File.WriteAllText(ProfilePath, json);
        }
        catch { }
    }

    /// <summary>
    /// Picks the catalog entry at the id's integer value wrapped by the array length, e.g. value 9
    /// with 8 skins gives index 1.
    /// </summary>
    public static CosmeticSkinDef GetSkin(AeroSkinId id) => Skins[(int)id % Skins.Length];
    public static CosmeticHatDef GetHat(AeroHatId id) => Hats[(int)id % Hats.Length];
    public static CosmeticBallDef GetBall(BallStyleId id) => Balls[(int)id % Balls.Length];

    public bool TryBuyOrEquipSkin(AeroSkinId id)
    {
        // An owned skin is equipped for free; only unowned ones reach the cost check.
        if (UnlockedSkins.Contains(id))
        {
            EquippedSkin = id;
            Save();
            return true;
        }
        var def = GetSkin(id);
        // With the starting 150 coins, Sunset Coral (120) can be bought leaving 30, while Cyber
        // Violet (160) fails and nothing changes.
        if (AeroCoins >= def.Cost)
        {
            AeroCoins -= def.Cost;
            UnlockedSkins.Add(id);
            EquippedSkin = id;
            // No list is passed here, so a collector unlock from a purchase still adds its coins
            // and XP but is not reported; the Save below stores that reward too.
            EvaluateCollectorAchievement();
            Save();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same flow as TryBuyOrEquipSkin, using the hat catalog.
    /// </summary>
    public bool TryBuyOrEquipHat(AeroHatId id)
    {
        if (UnlockedHats.Contains(id))
        {
            EquippedHat = id;
            Save();
            return true;
        }
        var def = GetHat(id);
        if (AeroCoins >= def.Cost)
        {
            AeroCoins -= def.Cost;
            UnlockedHats.Add(id);
            EquippedHat = id;
            EvaluateCollectorAchievement();
            Save();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same flow as TryBuyOrEquipSkin, using the ball catalog.
    /// </summary>
    public bool TryBuyOrEquipBall(BallStyleId id)
    {
        if (UnlockedBalls.Contains(id))
        {
            EquippedBall = id;
            Save();
            return true;
        }
        var def = GetBall(id);
        if (AeroCoins >= def.Cost)
        {
            AeroCoins -= def.Cost;
            UnlockedBalls.Add(id);
            EquippedBall = id;
            EvaluateCollectorAchievement();
            Save();
            return true;
        }
        return false;
    }

    public List<AchievementDef> RecordMatchCompleted(MatchSettings settings, MatchState state, bool wonTournamentCup, out int earnedCoins, out int earnedXp)
    {
        // Only a Home win counts, and the per-match stats below are Home's alone.
        var won = state.Winner == Team.Home;
        MatchesPlayed++;
        if (won) MatchesWon++;
        if (wonTournamentCup) CupsWon++;

        var s = state.Stats;
        TotalSpikes += s.HomeSpikes;
        TotalBlocks += s.HomeBlocks;
        TotalAces += s.HomeAces;
        TotalDigs += s.HomeDigs;
        // Rally and shot speed keep the career best rather than a sum.
        if (s.LongestRally > BestRally) BestRally = s.LongestRally;
        if (s.FastestShotKmh > FastestShotKmh) FastestShotKmh = s.FastestShotKmh;

        // Any difficulty not listed is paid as Casual.
        int diffBonus = settings.Difficulty switch
        {
            Difficulty.Casual => 1,
            Difficulty.Pro => 2,
            Difficulty.Ace => 3,
            _ => 1
        };

        // Example: a win on Pro with 3 spikes, 1 block and 2 aces and no cup pays 45 + 24 + 6 + 4
        // + 10 = 89 coins.
        earnedCoins = (won ? 45 : 18) + (diffBonus * 12) + (s.HomeSpikes * 2) + (s.HomeBlocks * 4) + (s.HomeAces * 5) + (wonTournamentCup ? 120 : 0);
        // Example: that same Pro win with a home score of 15 gives 85 + 40 + 60 = 185 XP;
        // achievement rewards come on top and are not included in these out values.
        earnedXp = (won ? 85 : 35) + (diffBonus * 20) + (state.HomeScore * 4) + (wonTournamentCup ? 180 : 0);

        AeroCoins += earnedCoins;
        Xp += earnedXp;

        var newlyUnlocked = new List<AchievementDef>();
        TryUnlock("first_win", won, newlyUnlocked);
        TryUnlock("spike_master", TotalSpikes >= 15, newlyUnlocked);
        TryUnlock("speed_demon", FastestShotKmh >= 88f, newlyUnlocked);
        // Unlike the career checks around it, this one uses blocks from this match only.
        TryUnlock("iron_wall", s.HomeBlocks >= 3, newlyUnlocked);
        TryUnlock("service_ace", TotalAces >= 5, newlyUnlocked);
        TryUnlock("pancake_chef", TotalDigs >= 5, newlyUnlocked);
        TryUnlock("marathon_rally", BestRally >= 12, newlyUnlocked);
        TryUnlock("ace_slayer", won && settings.Difficulty == Difficulty.Ace, newlyUnlocked);
        TryUnlock("cup_champion", wonTournamentCup, newlyUnlocked);
        // Collector is checked again here so a profile that already meets it is credited and
        // reported with this match's unlocks.
        EvaluateCollectorAchievement(newlyUnlocked);

        // Saved once, after stats, earnings and all achievement rewards have been applied.
        Save();
        return newlyUnlocked;
    }

    private void EvaluateCollectorAchievement(List<AchievementDef>? list = null)
    {
        // Counts every owned cosmetic including the five starter items, so three purchases from a
        // fresh profile reach 8.
        var count = UnlockedSkins.Count + UnlockedHats.Count + UnlockedBalls.Count;
        TryUnlock("collector", count >= 8, list);
    }

    private void TryUnlock(string id, bool condition, List<AchievementDef>? newlyUnlocked)
    {
        // A false condition or an id already held returns at once, so each reward is paid at most
        // once.
        if (!condition || UnlockedAchievements.Contains(id)) return;
        // An id not found in AllAchievements is never added and pays nothing.
        foreach (var def in AllAchievements)
        {
            if (def.Id == id)
            {
                UnlockedAchievements.Add(id);
                AeroCoins += def.CoinReward;
                Xp += def.XpReward;
                // The list is optional; purchase calls pass null and only apply the reward.
                newlyUnlocked?.Add(def);
                break;
            }
        }
    }
}
