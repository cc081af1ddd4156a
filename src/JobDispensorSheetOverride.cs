/*
 * Exposes an inspector-assigned sprite to callers through GetSheetSprite.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class JobDispensorSheetOverride : MonoBehaviour
{
    [SerializeField]
    private Sprite sheetSprite;

    public Sprite GetSheetSprite()
    {
        return sheetSprite;
    }
}
