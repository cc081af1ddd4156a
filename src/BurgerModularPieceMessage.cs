using HawkNetworking;

/// <summary>
/// One piece of a burger as sent to the clients that build it.
/// </summary>
public struct BurgerModularPieceMessage : IHawkMessage
{
    public JobBurgerRecipeData.BurgerIngredient ingredient;
    public BurgerModularPiece.IngredientPlacement ingredientPlacement;
    public float heightWeight;

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((sbyte)ingredient);
        writer.Write((byte)ingredientPlacement);
        writer.Write(heightWeight);
    }

    public void Deserialize(HawkNetReader reader)
    {
        ingredient = (JobBurgerRecipeData.BurgerIngredient)reader.ReadSByte();
        ingredientPlacement = (BurgerModularPiece.IngredientPlacement)reader.ReadByte();
        heightWeight = reader.ReadSingle();
    }
}
