/*
 * Keeps per-side tallies of spikes, blocks, aces and digs, plus the match-wide longest rally and
 * fastest shot, all updated directly through public setters.
 */
namespace GallaVio.Core;

/// <summary>
/// Home/Away match counters.
/// </summary>
public sealed class MatchStats
{
    public int HomeSpikes { get; set; }
    public int AwaySpikes { get; set; }
    public int HomeBlocks { get; set; }
    public int AwayBlocks { get; set; }
    public int HomeAces { get; set; }
    public int AwayAces { get; set; }
    public int HomeDigs { get; set; }
    public int AwayDigs { get; set; }
    public int LongestRally { get; set; }
    public float FastestShotKmh { get; set; }

    /// <summary>
    /// Zeroes all ten counters, including the two match-wide records.
    /// </summary>
    public void Reset()
    {
        HomeSpikes = AwaySpikes = 0;
        HomeBlocks = AwayBlocks = 0;
        HomeAces = AwayAces = 0;
        HomeDigs = AwayDigs = 0;
        LongestRally = 0;
        FastestShotKmh = 0f;
    }
}
