/*
 * Serializable pairing of a runtime platform with a TextMeshPro text element.
 */
using System;
using TMPro;
using UnityEngine;

[Serializable]
public struct UISignInPromptData
{
    public RuntimePlatform platform;
    public TextMeshProUGUI text;
}
