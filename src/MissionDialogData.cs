/*
 * One dialog line, made up of text, a sprite, and an FMOD event reference.
 */
using System;
using UnityEngine;

[Serializable]
public struct MissionDialogData
{
    public string text;
    public Sprite wobblySprite;

    [FMODUnity.EventRef]
    public string sound;
}
