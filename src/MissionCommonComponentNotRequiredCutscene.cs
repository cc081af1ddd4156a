/*
 * Plays a short camera and animation cutscene, with no dialog or variables, whenever a requirement
 * variable changes and all requirements pass. CheckCutscene stores the controllers in the radius
 * and starts the coroutine. The coroutine opens the cutscene with the mission manager, focuses the
 * camera, waits, waits for the animation and closes it. If the component is disabled mid-run,
 * OnDisable closes the cutscene with the stored controllers and marks it interrupted. The next
 * OnEnable then re-checks so it can play again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MissionCommonComponentNotRequiredCutscene : MonoBehaviour {

    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;

    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;

    [SerializeField]
    private MissionCommonComponentAnimation componentAnimation;

    [SerializeField]
    private CameraFocusTransition cameraFocus;

    [SerializeField]
    private float waitTime;

    private Coroutine cutsceneCoroutine;

    /// <summary>
    /// Kept so OnDisable can end an interrupted cutscene with the same list it was started with.
    /// </summary>
    private List<PlayerController> cutsceneControllers;

    /// <summary>
    /// True only between a disable that cut a run short and the next enable.
    /// </summary>
    private bool cutsceneInterrupted;

    private void OnEnable() {
        try {
            // The re-check happens before callbacks are registered, using the current requirement
            // state.
            if (cutsceneInterrupted) {
                cutsceneInterrupted = false;
                CheckCutscene();
            }

            if (requirements is null) {
                return;
            }

            for (int i = 0; i < requirements.Length; i++) {
                requirements[i].SetupVariableChangeCallback(OnVariableChangedCallback);
            }
        } catch {
            Debug.LogError("Something went wrong with " + GetType().Name + " gameobject: " + gameObject.name, gameObject);
        }
    }
    private void OnDisable() {
        try {
            // Clearing the handle here lets the re-check in OnEnable start a new run; EndCutscene
            // keeps start and end paired.
            if (!(cutsceneCoroutine is null)) {
                cutsceneCoroutine = null;
                cutsceneInterrupted = true;
                UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, cutsceneControllers);
            }

            if (requirements is null) {
                return;
            }

            for (int i = 0; i < requirements.Length; i++) {
                requirements[i].UnsetupVariableChangeCallback(OnVariableChangedCallback);
            }
        } catch {
            Debug.LogError("Something went wrong with " + GetType().Name + " gameobject: " + gameObject.name, gameObject);
        }
    }

    private void OnVariableChangedCallback(WorldMissionCommon mission, string variableGUID, int variableValue) {
        CheckCutscene();
    }

    /// <summary>
    /// A running coroutine blocks re-entry. It is cleared when Cutscene reaches its end or the object is disabled.
    /// </summary>
    private void CheckCutscene() {
        if (!(cutsceneCoroutine is null) || !IsRequirementsMet()) {
            return;
        }
        List<PlayerController> localControllers = cutsceneRadius.GetPlayerControllers(true);
        cutsceneControllers = localControllers;
        cutsceneCoroutine = StartCoroutine(Cutscene(localControllers));
    }

    private IEnumerator Cutscene(List<PlayerController> localControllers) {
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localControllers, false, false);

        if (componentAnimation) {
            componentAnimation.PlayState();
        }

        if (cameraFocus) {
            yield return cameraFocus.SetToCamera(localControllers, true);
        }

        // The wait starts after the camera focus finishes, while the animation started above keeps
        // playing.
        if(waitTime > 0f) {
            yield return new WaitForSeconds(waitTime);
        }

        if (componentAnimation) {
            yield return new WaitUntil(() => !componentAnimation.IsAnimationPlaying());
        }

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, localControllers);
        cutsceneCoroutine = null;
    }

    private bool IsRequirementsMet() {
        if (requirements is null) {
            return true;
        }

        for (int i = 0; i < requirements.Length; i++) {
            if (!requirements[i].IsRequirementsMet()) {
                return false;
            }
        }

        return true;
    }
}
