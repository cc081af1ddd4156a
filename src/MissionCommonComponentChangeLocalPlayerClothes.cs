/*
 * Extends the mission animation component so that playing the animation can dress nearby local
 * players in a randomly chosen outfit. OnAnimationPlay calls ApplyClothing when enabled.
 * ApplyClothing either applies clothes at once or runs a coroutine that waits the pre-delay,
 * applies them, then waits the post-delay. The running coroutine also keeps IsAnimationPlaying
 * true, and each outfit changes a local player's customizer and sends the resulting clothes data
 * through its controller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using Random = UnityEngine.Random;

[Serializable]
public class MissionCommonComponentChangeLocalPlayerClothesData
{
    public CharacterSetClothesData clothingHat;
    public CharacterSetClothesData clothingTop;
    public CharacterSetClothesData clothingBottom;

    public void Apply(PlayerController playerController)
    {
        // Controllers that are not local are ignored.
        if (playerController && playerController.IsLocal())
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            
            if (playerCharacter)
            {
                CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
                if (characterCustomize)
                {
                    clothingHat.ApplyClothing(characterCustomize);
                    clothingTop.ApplyClothing(characterCustomize);
                    clothingBottom.ApplyClothing(characterCustomize);

                    // After the three slots change, the combined clothes data from the customizer
                    // is passed to ClientUpdateClothes.
                    playerController.ClientUpdateClothes(characterCustomize.GetClothesData());
                }
            }
        }
    }
}

#pragma warning disable 109
public class MissionCommonComponentChangeLocalPlayerClothes : MissionCommonComponentAnimation
{
    [SerializeField] private bool bApplyClothingStartOfAnimation = true;
    [SerializeField] private PlayerControllersRadius controllersRadius;
    [SerializeField] private MissionCommonComponentChangeLocalPlayerClothesData[] potentialOutfits;
    [SerializeField] private float delayPreClothingSeconds;
    [SerializeField] private float delayPostClothingSeconds;

    /// <summary>
    /// Non-null from the start of the delay until the post-delay ends, and cleared when an earlier
    /// run is cancelled.
    /// </summary>
    private Coroutine delayClothingCoroutine;

    protected override void OnAnimationPlay(bool bPlayingFromAnimator)
    {
        base.OnAnimationPlay(bPlayingFromAnimator);

        if (bApplyClothingStartOfAnimation)
        {
            ApplyClothing();
        }
    }

    private IEnumerator DelayClothing()
    {
        yield return new WaitForSeconds(delayPreClothingSeconds);
        ApplyClothing_Internal();
        yield return new WaitForSeconds(delayPostClothingSeconds);
        delayClothingCoroutine = null;
    }

    public void ApplyClothing()
    {
        // Cancels any pending delayed change, so only the latest request applies clothing.
        if (delayClothingCoroutine != null)
        {
            StopCoroutine(delayClothingCoroutine);
            delayClothingCoroutine = null;
        }

        // With no pre-delay, clothing is applied immediately, no coroutine runs, and the
        // post-delay is not waited.
        if (delayPreClothingSeconds > 0.0f)
        {
            delayClothingCoroutine = StartCoroutine(DelayClothing());
        }
        else
        {
            ApplyClothing_Internal();
        }
    }

    private void ApplyClothing_Internal()
    {
        if (controllersRadius && potentialOutfits != null && potentialOutfits.Length > 0)
        {
            List<PlayerController> controllers = controllersRadius.GetPlayerControllers(true);
            for (int i = 0; i < controllers.Count; i++)
            {
                PlayerController controller = controllers[i];
                if (controller)
                {
                    // The integer Random.Range excludes its maximum, so with 3 outfits the index
                    // is 0 to 2; each controller picks independently.
                    int outfitIndex = Random.Range(0, potentialOutfits.Length);
                    potentialOutfits[outfitIndex].Apply(controller);
                }
            }
        }
    }

    public override bool IsAnimationPlaying()
    {
        // Also reports playing during both clothing delays.
        return base.IsAnimationPlaying() || delayClothingCoroutine != null;
    }
}
