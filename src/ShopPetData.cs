/*
 * Pet shop entry asset, holding the pet prefab, its cost and a description.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ShopPetData", menuName = "ScriptableObjects/Shop/ShopPetData", order = 1)]
public class ShopPetData : ScriptableObject
{
    [SerializeField]
    private Pet petPrefab = null;
    /// <summary>
    /// Defaults to 1000 for new assets.
    /// </summary>
    [SerializeField]
    private int cost = 1000;
    /// <summary>
    /// Multi-line text box in the inspector.
    /// </summary>
    [TextArea]
    [SerializeField]
    private string description = null;

    public Pet GetPetPrefab()
    {
        return petPrefab;
    }

    public int GetCost()
    {
        return cost;
    }

    public string GetDescription()
    {
        return description;
    }
}
