using System.Text.RegularExpressions;
using Rewired;
using TMPro;
using UnityEngine;

/// <summary>
/// Button glyphs for input actions on the controller a player used last, read from the InputGlyphsScriptableObject
/// at Resources/InputGlyphs.
/// </summary>
public static class InputGlyphs
{
    private const string GlyphsResourcePath = "InputGlyphs";

    /// <summary>
    /// An action token in text, e.g. "Press &lt;action=UISubmit&gt; to continue".
    /// </summary>
    private static readonly Regex ActionToken = new Regex("<action=([^>]+)>");

    private static InputGlyphsScriptableObject glyphs;

    /// <summary>
    /// The joystick layout an unknown pad is shown as on this platform, or null when the glyph data has none.
    /// </summary>
    public static Rewired.Data.Mapping.HardwareJoystickMap GetDefaultPlatformJoystickHardwareMap()
    {
        return LoadGlyphs() ? glyphs.GetDefaultPlatformJoystickHardwareMap() : null;
    }

    /// <summary>
    /// The glyph of the button the action is bound to, or null when there is none.
    /// </summary>
    public static Sprite GetGlyph(Player player, string actionName)
    {
        return GetGlyph(player, actionName, out _);
    }

    /// <summary>
    /// Replaces each action token with its glyph as a TMP sprite tag, or with "[action]" when it has no glyph.
    /// spriteAsset is the sprite asset the tags refer to (null when none was used); the text must use it.
    /// </summary>
    public static string ReplaceActionTextWithGlypths(string text, Player player, out TMP_SpriteAsset spriteAsset)
    {
        spriteAsset = null;
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        TMP_SpriteAsset usedSpriteAsset = null;
        string result = ActionToken.Replace(text, match =>
        {
            string actionName = match.Groups[1].Value;
            Sprite glyph = GetGlyph(player, actionName, out TMP_SpriteAsset glyphSpriteAsset);
            if (glyph && glyphSpriteAsset)
            {
                usedSpriteAsset = glyphSpriteAsset;
                return "<sprite name=\"" + glyph.name + "\">";
            }
            return "[" + actionName + "]";
        });
        spriteAsset = usedSpriteAsset;
        return result;
    }

    private static Sprite GetGlyph(Player player, string actionName, out TMP_SpriteAsset spriteAsset)
    {
        spriteAsset = null;
        if (player == null || string.IsNullOrEmpty(actionName))
        {
            return null;
        }

        if (!LoadGlyphs())
        {
            return null;
        }

        Controller controller = player.controllers.GetLastActiveController();
        ControllerType controllerType = controller != null ? controller.type : ControllerType.Keyboard;
        Sprite glyph = glyphs.GetGlyph(controllerType, actionName, out spriteAsset);

        // Keyboard and mouse are used together: an action bound only on the other one shows that glyph.
        if (!glyph && controllerType == ControllerType.Keyboard)
        {
            glyph = glyphs.GetGlyph(ControllerType.Mouse, actionName, out spriteAsset);
        }
        else if (!glyph && controllerType == ControllerType.Mouse)
        {
            glyph = glyphs.GetGlyph(ControllerType.Keyboard, actionName, out spriteAsset);
        }
        return glyph;
    }

    private static bool LoadGlyphs()
    {
        if (!glyphs)
        {
            glyphs = Resources.Load<InputGlyphsScriptableObject>(GlyphsResourcePath);
        }
        return glyphs;
    }
}
