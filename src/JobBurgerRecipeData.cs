using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;

[CreateAssetMenu(fileName = "JobBurgerRecipeData", menuName = "ScriptableObjects/Job/JobBurgerRecipeData", order = 1)]
public class JobBurgerRecipeData : ScriptableObject
{
    /// <summary>
    /// Ingredients per cooking stage. The enum holds raw 0-5, cooked 6-11 and burnt 12-17, each
    /// stage in the same ingredient order.
    /// </summary>
    public const int IngredientCount = 6;
    private const string BurgerModelPath = "Models/Job/Burger/";
    
    public enum BurgerIngredient : sbyte
    {
        // Invalid
        None = -1,

        // Valid
        TopBun = 0,
        BottomBun,
        RawBurger,
        Lettuce,
        Tomato,
        Cheese,

        CookedTopBun,
        CookedBottomBun,
        CookedBurger,
        CookedLettuce,
        CookedTomato,
        CookedCheese,

        BurntTopBun,
        BurntBottomBun,
        BurntBurger,
        BurntLettuce,
        BurntTomato,
        BurntCheese,
    }

    // Public
    public bool IsRecipe(List<BurgerIngredient> ingredients, List<BurgerIngredient> ordered = null)
    {
        // Validate
        if (ingredientOrder == null || ingredientOrder.Count == 0)
        {
            return false;
        }

        // First, make sure that the ingredients we're checking is the same count
        if (ingredients.Count != ingredientOrder.Count)
        {
            // Counts must match exactly, so a missing or extra ingredient fails before any
            // matching.
            return false;
        }

        // Copy ingredients
        recipeCache.Clear();
        // The static cache is shared by all recipe assets and refilled on each call.
        recipeCache.AddRange(ingredientOrder);

        // Match the ingredients
        if (ordered == null)
        {
            // Need to only make sure we have the ingredients in no order
            for (int i = 0; i < ingredients.Count; ++i)
            {
                // Without an ordered list, cook state matters: each ingredient must equal a recipe
                // entry's exact enum value.
                if (!recipeCache.Remove(ingredients[i]))
                {
                    return false;
                }
            }
        }
        else
        {
            // This is the total amount of ingredients minus any invalid ones (e.g. `None` enum)
            int totalVariation = Enum.GetValues(typeof(BurgerIngredient)).Length - 1;

            // Build the ordered ingredients
            ordered.Clear();
            ordered.Capacity = ingredients.Count;
            ordered.AddRange(ingredients);

            // Find the ordered ingredients
            for (int i = 0; i < ingredients.Count; ++i)
            {
                // Get the ingredient
                BurgerIngredient ingredient = ingredients[i];
                // For example, CookedLettuce (9) gives level 9 / 6 = 1 and base Lettuce (3), so it
                // tries 3, 9 and 15.
                int variationLevel = (int) ingredient / IngredientCount;

                // Look at all the variations of this ingredient
                int variations = totalVariation / IngredientCount;
                // 18 valid values / 6 gives 3 stages to try per ingredient.
                for (int j = 0; j < variations; ++j)
                {
                    BurgerIngredient variedIngredient = (BurgerIngredient) ((int) ingredient - (variationLevel * IngredientCount) + (j * IngredientCount));
                    int index = recipeCache.FindIndex(x => x == variedIngredient);
                    if (index >= 0)
                    {
                        // Found a variation, so remove it and add it to the ordered list
                        recipeCache[index] = BurgerIngredient.None;
                        // Writes the given ingredient into the recipe's slot. On success, ordered
                        // lists the given ingredients top to bottom in recipe order, whatever
                        // their cook state.
                        ordered[index] = ingredient;
                        break;
                    }
                }
            }
        }

        // Remove the empty ones
        recipeCache.RemoveAll(x => x == BurgerIngredient.None);

        // Empty only if every recipe slot was matched. An unmatched ingredient leaves a slot
        // behind and fails here.
        return recipeCache.Count == 0;
    }

    public List<BurgerIngredient> GetRecipeIngredients() { return ingredientOrder; }
    
    // Private
    [Tooltip("The first element is the top of the burger and the last element is the bottom")]
    [SerializeField] private List<BurgerIngredient> ingredientOrder = new List<BurgerIngredient>();

    // Cache
    private static List<BurgerIngredient> recipeCache = new List<BurgerIngredient>();
}
