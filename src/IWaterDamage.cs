/// <summary>
/// Tells whether a volume is actual water, and gives its burning damage.
/// </summary>
public interface IWaterDamage
{
    bool IsActualWater();
    float GetBurningDamage();
}
