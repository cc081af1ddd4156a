/*
 * Wraps a single Color set in the inspector as an asset, so several objects can reference the same
 * value.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Color", menuName = "ScriptableObjects/Data/Color", order = 1)]
public class ColorScriptableObject : ScriptableObject
{
    [SerializeField]
    private Color color;

    public Color GetColor()
    {
        return color;
    }
}
