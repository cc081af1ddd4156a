/// <summary>
/// Named force levels whose values equal the number in each name, from zero up to sixty.
/// </summary>
public enum RagdollBalanceForce
{
    Force0 = 0,
    Force4 = 4,
    Force7 = 7,
    Force15 = 15,
    Force30 = 30,
    Force60 = 60,
}
