/*
 * Maps one ore type to a sprite.
 */
using System;
using UnityEngine;

[Serializable]
public struct MineOreSprite
{
    public MineOreType oreType;
    public Sprite sprite;
}
