/*
 * Pairs a delivery item's prefab with its UI sprite.
 */
using FMODUnity;
using UnityEngine;

[CreateAssetMenu(fileName = "JobDeliveryItemData", menuName = "ScriptableObjects/Job/JobDeliveryItemData", order = 1)]
public class JobDeliveryItemData : ScriptableObject
{
    // Public
    public GameObject GetDeliveryItemPrefab() { return deliveryItemPrefab; }
    public Sprite GetDeliveryItemSprite() { return deliveryItemSprite; }
    
    public bool IsValid()
    {
        // Uses Unity object truthiness, so a missing or destroyed prefab or sprite makes the item
        // invalid.
        return deliveryItemPrefab && deliveryItemSprite;
    }

    // Private
    [SerializeField] private Sprite deliveryItemSprite;
    [SerializeField] private GameObject deliveryItemPrefab;
}
