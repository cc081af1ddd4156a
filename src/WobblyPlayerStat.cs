/// <summary>
/// Tracked player statistics, None at 0 before three counted stats.
/// </summary>
public enum WobblyPlayerStat
{
    None,

    SnowmanDestroyed,
    ToxicWasteBarrelsFed,
    CandyCanes,
}
