/*
 * Lists the reward kinds, from a money bag through to a pet.
 */
#region PUBLIC_API
public enum RewardType
{
    MoneyBag,
    Money,
    Clothes,
    Vehicle,
    Pet,
}
#endregion
