/*
 * Keeps the look sensitivity, invert-Y, easy-grab and field-of-view settings, and PostLoad resets
 * them to defaults and stamps the current version whenever the saved version differs.
 */
using HawkNetworking;
using System;

[Serializable]
public class SavePlayerSettingsData : ISaveGame
{
    private const int CurrentVersion = 1;

    public int version;

    public float sensitivity = 0.8f;

    public bool bLookInvertY;

    public bool bUseEasyGrab = true;

    public float Fov = 60;

    public void Default()
    {
        sensitivity = 0.8f;
        bLookInvertY = false;

        Fov = 60;
        bUseEasyGrab = true;
    }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
        // Any mismatch, whether older or newer, resets the settings. Version is set here because
        // Default does not set it.
        if(version != CurrentVersion)
        {
            version = CurrentVersion;
            Default();
        }
    }

    public bool IsValid()
    {
        return true;
    }
}
