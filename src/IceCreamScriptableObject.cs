/*
 * Ice cream ingredient asset exposing a sprite and a color read from a linked color asset.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "IceCreamData", menuName = "ScriptableObjects/Job/Ice Cream Job/IceCreamData", order = 1)]
public class IceCreamScriptableObject : ScriptableObject
{
    [SerializeField] private ColorScriptableObject colorData;
    [SerializeField] private Sprite sprite;

    /// <summary>
    /// Falls back to Color.clear when no color asset is linked, so unlinked ingredients compare as
    /// transparent.
    /// </summary>
    public Color GetColor()
    {
        if (!colorData)
        {
            return Color.clear;
        }

        return colorData.GetColor();
    }

    public Sprite GetSprite()
    {
        return sprite;
    }
}
