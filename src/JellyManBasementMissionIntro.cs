/*
 * Plays the opening cutscene of the jelly basement mission when a local player enters the trigger
 * while the mission is active and its basement intro is not done. Intro starts a cutscene for the
 * players in the radius and plays the intro dialog. Through IntroPlayedDialogIndex, the dialog
 * cuts between the jelly man, jelly car and wheels cameras, and at index 12 it runs
 * WheelAppearCutscene. Afterwards Intro ends the cutscene and records the intro as complete.
 * WheelAppearCutscene spins a temporary copy of a wheel for about three seconds, then removes it.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class JellyManBasementMissionIntro : HawkNetworkSubBehaviour
{
    [SerializeField]
    private WobblyPlayerCharacterTrigger cutsceneTrigger;

    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;

    [SerializeField]
    private MissionDialogScriptableObject introDialog;
    
    [SerializeField]
    private CameraFocusTransition jellyManCamera;

    [SerializeField]
    private CameraFocusTransition jellyCarCamera;

    [SerializeField]
    private CameraFocusTransition wheelsCamera;

    [SerializeField]
    private GameObject wheelAppearGameObject;

    [SerializeField]
    private BaseParticle wheelAppearParticle;

    private Coroutine introCoroutine;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        cutsceneTrigger.onLocalPlayerEnter += OnLocalPlayerEntered;
    }

    private void OnLocalPlayerEntered(PlayerCharacter playerCharacter)
    {
        WorldMissionWobblyIslandJellyManBasement jellyManBasementMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandJellyManBasement>();
        if (jellyManBasementMission && !jellyManBasementMission.HasCompletedBasementIntro() && introCoroutine == null)
        {
            introCoroutine = StartCoroutine(Intro());
        }
    }

    private IEnumerator Intro()
    {
        if (cutsceneRadius)
        {
            List<PlayerController> controllers = cutsceneRadius.GetPlayerControllers(true);
            
            UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, false, false);

            if (jellyManCamera)
            {
                yield return jellyManCamera.SetToCamera(controllers);
            }

            yield return introDialog.PlayDialogLocally(controllers, IntroPlayedDialogIndex);
            
            UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);

            // Completion is recorded only if someone watched. With no players in the radius,
            // introCoroutine is still cleared below, so a later entry replays the intro.
            if (controllers.Count > 0)
            {
                WorldMissionWobblyIslandJellyManBasement jellyManBasementMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandJellyManBasement>();
                if (jellyManBasementMission)
                {
                    jellyManBasementMission.CompleteBasementIntro();
                }
            }
        }

        introCoroutine = null;
    }

    private IEnumerator IntroPlayedDialogIndex(int dialogIndex, List<PlayerController> playerControllers)
    {
        // Each case waits for its camera move or the wheel sequence before the dialog continues.
        // Indices not listed leave the camera where it is.
        switch (dialogIndex)
        {
            case 6: 
                if (jellyCarCamera)
                {
                    yield return jellyCarCamera.SetToCamera(playerControllers);
                }
                break;
            case 7:
               if (jellyManCamera)
                {
                    yield return jellyManCamera.SetToCamera(playerControllers);
                }
                break;
            case 10:
               if (wheelsCamera)
                {
                    yield return wheelsCamera.SetToCamera(playerControllers);
                }
                break;
            case 11:
                if (jellyManCamera)
                {
                    yield return jellyManCamera.SetToCamera(playerControllers);
                }
                break;
            case 12:
                yield return WheelAppearCutscene(playerControllers);
                break;
        }
    }
    
    public IEnumerator WheelAppearCutscene(List<PlayerController> playerControllers)
    {
        if (!wheelAppearGameObject)
        {
            yield break;
        }

        // The copy is spawned as a child of the template at zero local offset, so it takes the
        // template's pose. It is then unparented, which keeps that world pose while detaching it
        // from the template.
        GameObject wheelInstance = Instantiate(wheelAppearGameObject, wheelAppearGameObject.transform);
        wheelInstance.transform.localPosition = Vector3.zero;
        wheelInstance.transform.localRotation = Quaternion.identity;
        wheelInstance.transform.parent = null;
                    
        // Visibility is set per player: everything is hidden first, then each cutscene controller
        // is shown in turn, so players outside the list are not shown it.
        PlayerVisibilityRenderer wheelVisibilityRenderer = wheelInstance.AddComponent<PlayerVisibilityRenderer>();
        if (wheelVisibilityRenderer)
        {
            wheelVisibilityRenderer.HideAll();
            for (int i = 0; i < playerControllers.Count; i++)
            {
                wheelVisibilityRenderer.Show(playerControllers[i]);
            }
        }
        
        if (wheelAppearParticle)
        {
            wheelAppearParticle.Play();
        }
        
        // Activated explicitly because the copy carries over the template's active state.
        wheelInstance.gameObject.SetActive(true);

        float time = Time.time;
        float normalizedTime = 0f;
        while (normalizedTime <= 1f)
        {
            yield return null;
            
            // Time is normalised over 3 seconds, and the loop runs while the value is at most 1,
            // so it ends on the first frame after 3 s. The spin is 150 degrees per second about
            // the local up axis: at 60 fps each frame adds about 2.5 degrees, roughly 450 degrees
            // in total.
            normalizedTime = (Time.time - time) / 3f;
            wheelInstance.transform.localRotation *= Quaternion.AngleAxis(Time.deltaTime * 150f, Vector3.up);
        }
        
        // The particle plays again here, so it marks both the wheel's appearance and its removal.
        if (wheelAppearParticle)
        {
            wheelAppearParticle.Play();
        }
        
        if (wheelInstance)
        {
            wheelInstance.gameObject.SetActive(false);
            Destroy(wheelInstance);
        }
    }
}
