using System;
using Rewired;
using TMPro;
using UnityEngine;

/// <summary>
/// The button glyphs of one kind of controller: a sprite per action, and the TMP sprite asset that holds the same
/// sprites (by name) for glyphs inside text. Actions bound to the same button share one sprite.
/// </summary>
[CreateAssetMenu(fileName = "InputGlyphs", menuName = "ScriptableObjects/Data/InputGlyphs", order = 1)]
public class InputGlyphsScriptableObject : ScriptableObject
{
    [Serializable]
    public class ActionGlyph
    {
        public string actionName;
        public Sprite glyph;
    }

    [Serializable]
    public class ControllerGlyphs
    {
        public ControllerType controllerType;
        public TMP_SpriteAsset spriteAsset;
        public ActionGlyph[] actions = new ActionGlyph[0];
    }

    [SerializeField]
    private ControllerGlyphs[] controllers = new ControllerGlyphs[0];

    [Tooltip("The joystick layout whose glyphs an unknown pad shows on this platform")]
    [SerializeField]
    private Rewired.Data.Mapping.HardwareJoystickMap defaultPlatformJoystickHardwareMap;

    public Rewired.Data.Mapping.HardwareJoystickMap GetDefaultPlatformJoystickHardwareMap()
    {
        return defaultPlatformJoystickHardwareMap;
    }

    public Sprite GetGlyph(ControllerType controllerType, string actionName, out TMP_SpriteAsset spriteAsset)
    {
        spriteAsset = null;
        for (int i = 0; i < controllers.Length; i++)
        {
            if (controllers[i] == null || controllers[i].controllerType != controllerType)
            {
                continue;
            }

            ActionGlyph[] actions = controllers[i].actions;
            for (int j = 0; j < actions.Length; j++)
            {
                if (actions[j] != null && actions[j].glyph && actions[j].actionName == actionName)
                {
                    spriteAsset = controllers[i].spriteAsset;
                    return actions[j].glyph;
                }
            }
        }
        return null;
    }
}
