/*
 * Restricts an AutomaticAnimatedDoor on the same object to players wearing a given clothing item,
 * by installing this component's collider filter on it at Start.
 */
using System;
using UnityEngine;

public class AutomaticAnimatedDoorWobblyClothesDetection : MonoBehaviour
{
    [SerializeField] private ClothingScriptableObject requiredClothesData;

    private Func<Collider, bool> isAllowedFunc;

    public AutomaticAnimatedDoorWobblyClothesDetection()
    {
        isAllowedFunc = IsAllowedFunc;
    }

    private void Start()
    {
        AutomaticAnimatedDoor automaticAnimatedDoor = GetComponent<AutomaticAnimatedDoor>();
        if (automaticAnimatedDoor)
        {
            automaticAnimatedDoor.isAllowedFunc = isAllowedFunc;
        }
    }

    /// <summary>
    /// Refuses any collider without a PlayerCharacter in its parents, and every collider when no
    /// clothing is set, so in that case the door never opens from its triggers.
    /// </summary>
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
        return false;
    }
}
