/*
 * Holds an inspector-set hint sprite and returns it on request.
 */
using UnityEngine;

public class PetLocked : MonoBehaviour
{
    [SerializeField]
    private Sprite lockedHint;

    public Sprite GetLockedHintSprite()
    {
        return lockedHint;
    }
}
