/*
 * Prop shop entry with an icon, a cost, a title and the prefab to spawn, all public and
 * serialized.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ShopPropItem", menuName = "ScriptableObjects/Shop/Prop/ShopPropItem", order = 1)]
public class ShopPropItem : ScriptableObject
{
    [SerializeField]
    public Sprite iconSprite;
    [SerializeField]
    public int cost;
    [SerializeField]
    public string propTitle;
    [SerializeField]
    public GameObject propPrefab;
}
