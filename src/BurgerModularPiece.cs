using UnityEngine;

/// <summary>
/// One loose burger ingredient; the BurgerOmatic turns the pieces put in it into a ConstructedBurger.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
public class BurgerModularPiece : MonoBehaviour
{
    /// <summary>
    /// Where the piece goes in a burger that matches no recipe.
    /// </summary>
    public enum IngredientPlacement : byte
    {
        Top,
        Middle,
        Bottom,
    }

    [SerializeField]
    private JobBurgerRecipeData.BurgerIngredient ingredient = JobBurgerRecipeData.BurgerIngredient.None;
    [SerializeField]
    private IngredientPlacement ingredientPlacement = IngredientPlacement.Middle;

    /// <summary>
    /// The piece's height is its weight, so pieces keep the order they were stacked in.
    /// </summary>
    public BurgerModularPieceMessage GetModularPieceMessage()
    {
        return new BurgerModularPieceMessage
        {
            ingredient = ingredient,
            ingredientPlacement = ingredientPlacement,
            heightWeight = transform.position.y,
        };
    }
}
