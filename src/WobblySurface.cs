/*
 * Byte-sized surface kinds; None is 9, not 0, so General is the default.
 */
#region PUBLIC_API
public enum WobblySurface : byte
{
    General,
    Grass,
    Sand,
    Snow,
    Dirt,
    Water,
    JungleGrass,
    Coins,
    Squishy,
    None,
    Fish,
    Jelly,
    Ice
}
#endregion
