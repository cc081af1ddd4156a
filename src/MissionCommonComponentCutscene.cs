/*
 * Runs a cutscene with dialog and animations when all requirements are met and, if clothing is
 * configured, at least one controller in the radius wears it. A check can be started by the local
 * player trigger or by a requirement variable change (callbacks are wired in OnEnable). When
 * bTriggerOnlyLocalPlayers is false, a server-side enter can also start a check by sending an RPC
 * to all receivers. CheckCutscene lets only one run happen at a time by holding the coroutine
 * handle. The Cutscene coroutine pauses variable saving, plays the camera, dialog and animations,
 * restores saving, ends the cutscene with the mission manager and applies the completed variable.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class MissionCommonComponentCutscene : HawkNetworkSubBehaviour
{
    /// <summary>
    /// RPC id assigned in RegisterRPCs and sent by OnServerPlayerEnter; it is received by
    /// ClientTriggerGlobal.
    /// </summary>
    private byte RPC_CLIENT_TRIGGER_GLOBAL;

    [SerializeField]
    private bool bTriggerOnlyLocalPlayers = true;

    [SerializeField]
    private bool bPlayAnimationAlongSideDialog = true;

    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;

    [SerializeField]
    private WobblyPlayerCharacterTrigger triggerEvent;

    [SerializeField]
    private MissionCommonVarSetter startDialogVar;

    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;

    [SerializeField]
    private MissionDialogScriptableObject missionDialog;

    [SerializeField]
    private CameraFocusTransition cameraFocus;

    [SerializeField]
    private MissionCommonComponentAnimation componentAnimation;

    [SerializeField]
    private MissionCommonComponentMissionDialogLineData[] lines;

    [SerializeField]
    private float cutsceneWaitTimeEnd;

    [SerializeField]
    private MissionCommonComponentAnimation componentAnimationEnd;

    [SerializeField]
    private MissionCommonVarSetter completedDialogVar;

    [SerializeField]
    private ClothingScriptableObject requiredClothesData;

    /// <summary>
    /// Non-null while a run is in progress, which makes CheckCutscene return early; Cutscene sets
    /// it back to null when it finishes.
    /// </summary>
    private Coroutine cutsceneCoroutine;

    /// <summary>
    /// Set by Cutscene at its very end, so CheckCutscene can tell whether the coroutine already
    /// finished inside the StartCoroutine call.
    /// </summary>
    private bool bCutsceneEnded;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_TRIGGER_GLOBAL = networkObject.RegisterRPC(ClientTriggerGlobal);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        triggerEvent.onLocalPlayerEnter += OnLocalPlayerEnter;
        triggerEvent.onServerPlayerEnter += OnServerPlayerEnter;
    }

    /// <summary>
    /// Server-side path: every receiver then runs its own CheckCutscene against its own radius and
    /// requirements. Ignored when only local triggering is wanted.
    /// </summary>
    private void OnServerPlayerEnter(PlayerCharacter character)
    {
        if (bTriggerOnlyLocalPlayers)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_TRIGGER_GLOBAL, RPCRecievers.All);
    }

    /// <summary>
    /// Callbacks are added here and removed in OnDisable, so a disabled component stops reacting to
    /// variable changes. Any exception is logged with the object as context and not rethrown.
    /// </summary>
    private void OnEnable()
    {
        try
        {
            if (requirements is null)
            {
                return;
            }

            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].SetupVariableChangeCallback(OnVariableChangedCallback);
            }
        }
        catch
        {
            Debug.LogError("Something went wrong with " + GetType().Name + " gameobject: " + gameObject.name, gameObject);
        }
    }
    private void OnDisable()
    {
        try
        {
            if (requirements is null)
            {
                return;
            }

            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].UnsetupVariableChangeCallback(OnVariableChangedCallback);
            }
        }
        catch
        {
            Debug.LogError("Something went wrong with " + GetType().Name + " gameobject: " + gameObject.name, gameObject);
        }
    }

    private void OnVariableChangedCallback(WorldMissionCommon mission, string variableGUID, int variableValue)
    {
        CheckCutscene();
    }

    private void CheckCutscene()
    {
        // Blocks re-entry while a run is active, and does nothing until every requirement passes.
        if (!(cutsceneCoroutine is null) || !IsRequirementsMet())
        {
            return;
        }

        List<PlayerController> localControllers = cutsceneRadius.GetPlayerControllers(true);
        // Clothing is only checked when clothing data is assigned; without it any set of
        // controllers, even an empty one, may proceed.
        if (requiredClothesData != null && !ClothingManager.IsAtleastOneIsWearing(requiredClothesData, localControllers)) {
            return;
        }
        // If Cutscene never yields, for example when there are no controllers, it clears the
        // handle and sets bCutsceneEnded before StartCoroutine returns. Storing the returned
        // handle then would leave a stale non-null value that blocks every later check, so it is
        // stored only when the run is still going.
        bCutsceneEnded = false;
        Coroutine startedCutscene = StartCoroutine(Cutscene(localControllers));
        if (!bCutsceneEnded)
        {
            cutsceneCoroutine = startedCutscene;
        }
    }

    private IEnumerator Cutscene(List<PlayerController> localControllers)
    {
        // Called even when the list is empty, so it is always paired with the EndCutscene at the
        // end of the coroutine.
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localControllers, false, false);

        // With no controllers in range, only start and end are done: no dialog plays and neither
        // variable is applied.
        if(localControllers.Count > 0)
        {
            // Saving of the start variable and of each line's variables stays paused until the
            // matching calls after the final animation.
            startDialogVar.AddStopSavingVar(this);
            for(int i = 0; i < lines.Length; i++)
            {
                lines[i].StopVariableSaving();
            }
            startDialogVar.Apply(false);

            if (componentAnimation)
            {
                componentAnimation.PlayState();
            }

            if (cameraFocus)
            {
                yield return cameraFocus.SetToCamera(localControllers, true);
            }

            // When playing alongside, the animation started above runs during the camera move and
            // dialog, and is then awaited. Otherwise the animation must finish before the dialog
            // starts.
            if (bPlayAnimationAlongSideDialog)
            {
                if (missionDialog)
                {
                    // OnPlayedDialogIndex is handed to the dialog so that each line entry can play
                    // for the index being shown.
                    yield return missionDialog.PlayDialogLocally(localControllers, OnPlayedDialogIndex);
                }

                if (componentAnimation)
                {
                    yield return new WaitUntil(() => !componentAnimation.IsAnimationPlaying());
                }
            }
            else
            {
                if (componentAnimation)
                {
                    yield return new WaitUntil(() => !componentAnimation.IsAnimationPlaying());
                }

                if (missionDialog)
                {
                    yield return missionDialog.PlayDialogLocally(localControllers, OnPlayedDialogIndex);
                }
            }
            
            // Optional pause after dialog and animations; zero or a negative value skips it.
            if(cutsceneWaitTimeEnd > 0)
            {
                yield return new WaitForSeconds(cutsceneWaitTimeEnd);
            }

            if (componentAnimationEnd)
            {
                componentAnimationEnd.PlayState();
                yield return new WaitUntil(() => !componentAnimationEnd.IsAnimationPlaying());
            }
            
            startDialogVar.RemoveStopSavingVar(this);
            for (int i = 0; i < lines.Length; i++)
            {
                lines[i].StartVariableSaving();
            }
        }
        
        // The handle is cleared before bCutsceneEnded is set; CheckCutscene relies on both when
        // the run ends without yielding.
        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, localControllers);
        cutsceneCoroutine = null;
        bCutsceneEnded = true;
        if (localControllers.Count > 0)
        {
            completedDialogVar.Apply(true);
        }
    }

    /// <summary>
    /// Plays every line entry whose dialog index matches, one after another in array order, so
    /// several entries can share one index.
    /// </summary>
    IEnumerator OnPlayedDialogIndex(int dialogIndex, List<PlayerController> controllers)
    {
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].GetDialogIndex() != dialogIndex)
            {
                continue;
            }

            yield return lines[i].PlayLine(controllers);
        }
    }

    /// <summary>
    /// Logs an error when neither this object nor a parent has a HawkNetworkBehaviour, but only for
    /// objects in a valid scene.
    /// </summary>
    protected override void OnValidate()
    {
        base.OnValidate();
        if (!gameObject.GetComponentElseParent<HawkNetworkBehaviour>())
        {
            if (gameObject.scene.IsValid())
            {
                Debug.LogError(gameObject.name + " needs a " + typeof(HawkNetworkBehaviour) + " to function properly", gameObject);
            }
        }
    }

    private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        CheckCutscene();
    }

    /// <summary>
    /// RPC handler; it repeats the local-only check so that a receiver with
    /// bTriggerOnlyLocalPlayers set ignores the broadcast.
    /// </summary>
    private void ClientTriggerGlobal(HawkNetReader reader, HawkRPCInfo info)
    {
        if (bTriggerOnlyLocalPlayers)
        {
            return;
        }

        CheckCutscene();
    }

    /// <summary>
    /// A null or empty array counts as met; otherwise every entry must pass, stopping at the first
    /// failure.
    /// </summary>
    private bool IsRequirementsMet()
    {
        if (requirements is null)
        {
            return true;
        }

        for (int i = 0; i < requirements.Length; i++)
        {
            if (!requirements[i].IsRequirementsMet())
            {
                return false;
            }
        }

        return true;
    }
}
