/// <summary>
/// Each of the four cave chests is a single distinct bit, so several can be combined in one mask.
/// </summary>
public enum AncientTrialsScrollChestType
{
    PondCave = 1 << 0,
    CoinCave = 1 << 1,
    ZiplineCave = 1 << 2,
    FallingRocksCave = 1 << 3,
}
