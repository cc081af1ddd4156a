using System.Collections.Generic;

using UnityEngine;

/// <summary>
/// WobblyOnlyShowCharacterCamera: camera that only shows characters
/// </summary>
public class WobblyOnlyShowCharacterCamera : WobblyCamera
{
    /// <summary>
    /// Renders only assigned characters: they are moved to the Visible layer before culling and
    /// back to Ragdoll after rendering.
    /// </summary>
    int ragdollLayer;
    int visibleLayer;
    Light light;
    DayNightCycle dayNight;
    private List<CharacterCustomize> characterCustomizes = new List<CharacterCustomize>();

    private void Start()
    {
        //Get the ragdoll layer
        ragdollLayer = LayerMask.NameToLayer("Ragdoll");
        visibleLayer = LayerMask.NameToLayer("Visible");

        //Make sure the camera only renders the visible layer
        Camera cam = GetCamera();
        if (cam)
        {
            // Culling mask holds just the Visible layer, so only characters moved there show up.
            cam.cullingMask = 1 << visibleLayer;
            // Occlusion data is baked against the full scene and could hide characters this camera
            // should see.
            cam.useOcclusionCulling = false;
        }

        //For lighting setup a directional light
        GameObject lightObject = new GameObject("Directional Light");
        lightObject.transform.parent = transform;
        // Private light, enabled only between OnPreCull and OnPostRender so scene cameras never
        // see it.
        light = lightObject.gameObject.AddComponent<Light>();
        light.type = LightType.Directional;
        light.transform.localRotation = Quaternion.Euler(8f, 0, 0);
        light.enabled = false;

        //Get the ingame lighting setup
        dayNight = DayNightCycle.Instance;
    }

    public void Assign(CharacterCustomize characterCustomize)
    {
        characterCustomizes.Add(characterCustomize);
    }

    public void Unassign(CharacterCustomize characterCustomize)
    {
        characterCustomizes.Remove(characterCustomize);
    }

    protected override void OnPreCull()
    {
        base.OnPreCull();

        for (int i = 0; i < characterCustomizes.Count; i++)
        {
            if (characterCustomizes[i])
            {
                characterCustomizes[i].SetLayer(visibleLayer);
            }
        }

        // Disable lights and other visual clutter
        // Enable our local camera light
        if (dayNight)
        {
            // Scene lights are turned off for this render only and turned back on in OnPostRender,
            // so both steps must stay paired.
            dayNight.SetLightsEnabled(false);
        }
        light.enabled = true;
    }

    protected override void OnPostRender()
    {
        base.OnPostRender();

        for (int i = 0; i < characterCustomizes.Count; i++)
        {
            if (characterCustomizes[i])
            {
                // Always restores Ragdoll, whatever layer the character had before OnPreCull.
                characterCustomizes[i].SetLayer(ragdollLayer);
            }
        }

        // Enable lights and other visual clutter
        if (dayNight)
        {
            dayNight.SetLightsEnabled(true);
        }
        light.enabled = false;
    }
}
