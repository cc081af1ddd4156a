/*
 * Lets an AutomaticDoor on the same object open only for players wearing a given clothing item, by
 * adding a filter to the door at Start.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(AutomaticDoor))]
public class AutomaticDoorWobblyClothesDetection : MonoBehaviour
{
    [SerializeField] private ClothingScriptableObject requiredClothesData;

    void Start()
    {
        GetComponent<AutomaticDoor>().AddIsAllowedFunc(IsAllowedFunc);
    }

    private bool IsAllowedFunc(Collider collider)
    {
        if (requiredClothesData)
        {
            PlayerCharacter playerCharacter = collider.GetComponentInParent<PlayerCharacter>();
            if (playerCharacter)
            {
                return ClothingManager.IsWearing(playerCharacter.GetPlayerCharacterCustomize(), requiredClothesData);
            }
        }
        // Non-player colliders, and every collider when no clothing is set, are allowed.
        return true;
    }
}
