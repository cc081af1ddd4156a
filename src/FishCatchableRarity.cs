/// <summary>
/// Five rarity tiers, valued from zero for Junk through four for Special.
/// </summary>
public enum FishCatchableRarity
{
    Junk,
    Common,
    Uncommon,
    Rare,
    Special,
}
