using TMPro;
using UnityEngine;

/// <summary>
/// One order ticket of the burger job: shows its recipe, then whether the burger served for it was
/// right.
/// </summary>
public class BurgerOrder : MonoBehaviour
{
    public enum BurgerOrderState : byte
    {
        Hide,
        Show,
        Show_Fail,
        Show_Complete,
    }

    [SerializeField]
    private GameObject orderObject;
    [SerializeField]
    private GameObject failObject;
    [SerializeField]
    private GameObject completeObject;
    [SerializeField]
    private TextMeshPro recipeText;

    private JobBurgerRecipeData recipeData;
    private BurgerOrderState orderState = BurgerOrderState.Hide;

    private void Awake()
    {
        SetOrderState(BurgerOrderState.Hide);
    }

    public void InitializeRecipe(JobBurgerRecipeData recipeData)
    {
        this.recipeData = recipeData;

        if (recipeText)
        {
            // Top of the burger first, as the recipe lists it.
            recipeText.text = string.Join("\n", recipeData.GetRecipeIngredients());
        }
    }

    /// <summary>
    /// Right when the burger holds exactly the recipe's ingredients, each in the cook state the
    /// recipe asks for.
    /// </summary>
    public bool IsOrderCorrect(ConstructedBurger constructedBurger)
    {
        return recipeData && constructedBurger && recipeData.IsRecipe(constructedBurger.GetIngredients());
    }

    public void SetOrderState(BurgerOrderState orderState)
    {
        this.orderState = orderState;

        if (orderObject)
        {
            orderObject.SetActive(orderState != BurgerOrderState.Hide);
        }
        if (failObject)
        {
            failObject.SetActive(orderState == BurgerOrderState.Show_Fail);
        }
        if (completeObject)
        {
            completeObject.SetActive(orderState == BurgerOrderState.Show_Complete);
        }
    }

    public BurgerOrderState GetBurgerOrderState()
    {
        return orderState;
    }
}
