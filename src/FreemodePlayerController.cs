/*
 * Freemode player controller that, once its player-based UI is assigned, caches the freemode
 * canvas, turns on the minimap and shows that canvas; the other overrides only call the base
 * class.
 */
using FMODUnity;
using Rewired;
using UnityEngine;

/// <summary>
/// Unity adds a MinimapIcon to the same GameObject when this component is added, if one is missing.
/// </summary>
[RequireComponent(typeof(MinimapIcon))]
public class FreemodePlayerController : PlayerController
{
    /// <summary>
    /// Stays null until OnPlayerBasedUIAssigned runs, so GetUIFreemode returns null before then.
    /// </summary>
    protected UIPlayerBasedFreemodeCanvas uIFreemode;

    protected override void Awake()
    {
        base.Awake();
        
    }

    protected override void OnOwnershipChanged(bool bIsOwner)
    {
        base.OnOwnershipChanged(bIsOwner);

    }

    protected override void OnMyPlayerCharacterSpawned(PlayerCharacter playerCharacter)
    {
        base.OnMyPlayerCharacterSpawned(playerCharacter);
    }



    protected override void OnDestroy()
    {
        base.OnDestroy();
    }
    protected override void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        base.OnPlayerBasedUIAssigned(playerBasedUI);
       
        uIFreemode = playerBasedUI.GetUIGamemodeCanvas().GetUIFreemode();
       
       // Runs before the canvas check, so the minimap turns on even when no freemode canvas is
       // found.
       SetMinimapVisible(true);
       // Unity's bool test on an object is false for null or destroyed objects, so Show is skipped
       // then.
       if (uIFreemode)
       {
           uIFreemode.Show();
       }
    }
    public override void SetPlayerTransform(Transform playerTransform)
    {
        base.SetPlayerTransform(playerTransform);
        
    }
    protected override void OnClientFreeCamSpawned(FreeCamera freeCamera)
    {
        base.OnClientFreeCamSpawned(freeCamera);

    }

    protected override void OnClientFreeCamDestroyed()
    {
        base.OnClientFreeCamDestroyed();

    }
    public UIPlayerBasedFreemodeCanvas GetUIFreemode()
    {
        return uIFreemode;
    }
    /// <summary>
    /// Returns true for every instance, whatever its state.
    /// </summary>
    public override bool IsAllowedToSleep()
    {
        return true;
    }
}
