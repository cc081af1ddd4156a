using System;
using UnityEngine;

/// <summary>
/// The sprites of a button for one kind of controller; a state without a normal sprite counts as
/// unset.
/// </summary>
[Serializable]
public struct ButtonPlatformSpriteStateData
{
    public Sprite normalSprite;
    public Sprite highlightedSprite;
    public Sprite pressedSprite;
    public Sprite selectedSprite;
    public Sprite disabledSprite;
}
