/*
 * Vegetation kinds stored in a byte, including a snowy hedge variant.
 */
#region PUBLIC_API
public enum VegetationType : byte
{
    Hedge,
    JungleFoliage,
    Hedge_Snow,
}
#endregion
