using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Assertions;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

/// <summary>
/// Plays a dialog cutscene for the local players whenever all requirements hold, and applies the
/// var setters afterwards.
/// </summary>
public class MissionCommonComponentSimpleCutscene : MonoBehaviour
{
    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;

    [SerializeField]
    private MissionDialogScriptableObject missionDialog;

    [SerializeField]
    private MissionCommonVarSetter[] completedCutsceneVarSet;

    private Coroutine cutsceneCoroutine;

    // True from StartCutscene until the dialog has played: a stop (Check's, or OnDisable's) then never
    // reaches the coroutine's EndCutscene. A stop from the var setters comes while the coroutine runs
    // on to its EndCutscene.
    private bool bHoldingCutscene;

    List<PlayerController> cacheLocalPlayers = new List<PlayerController>();

    private void OnEnable()
    {
        //  Setup variables
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].SetupVariableChangeCallback(OnVariableChanged);
            }
        }
    }

    private void OnDisable()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].UnsetupVariableChangeCallback(OnVariableChanged);
            }
        }

        // Deactivating the object kills the coroutine before its EndCutscene (disabling only this
        // component does not, so it is stopped here too): the players are released as in Check, and
        // a later Check can start a new one.
        if (cutsceneCoroutine != null)
        {
            StopCoroutine(cutsceneCoroutine);
            cutsceneCoroutine = null;
            if (bHoldingCutscene)
            {
                bHoldingCutscene = false;
                // While a scene is torn down the manager may be gone already, and looking it up would
                // make a new one.
                if (UnitySingleton<WorldMissionManager>.InstanceExists)
                    UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, cacheLocalPlayers);
            }
        }
    }

    void OnVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        Check();
    }

    /// <summary>
    /// At most one cutscene runs at a time; losing the requirements stops a running one.
    /// </summary>
    void Check()
    {
        if (IsRequirementsMet())
        {
            if (cutsceneCoroutine == null)
            {
                cutsceneCoroutine = StartCoroutine(Cutscene());
            }
        }
        else
        {
            if (cutsceneCoroutine != null)
            {
                // Stopping here skips the coroutine's EndCutscene, so the players are released here.
                StopCoroutine(cutsceneCoroutine);
                cutsceneCoroutine = null;
                if (bHoldingCutscene)
                    UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, cacheLocalPlayers);
            }
        }
    }

    /// <summary>
    /// Retries every 3 seconds until at least one local player existed for a pass; StartCutscene
    /// and EndCutscene are called even on an empty pass.
    /// </summary>
    IEnumerator Cutscene()
    {
        do
        {

            cacheLocalPlayers.Clear();

            UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllersNonAlloc(cacheLocalPlayers);

            UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, cacheLocalPlayers);
            bHoldingCutscene = true;

            if (cacheLocalPlayers.Count > 0)
            {
                yield return missionDialog.PlayDialogLocally(cacheLocalPlayers);
                bHoldingCutscene = false;

                if (completedCutsceneVarSet != null && cacheLocalPlayers.Count > 0)
                {
                    for (int i = 0; i < completedCutsceneVarSet.Length; i++)
                    {
                        completedCutsceneVarSet[i].Apply();
                    }
                }
            }

            UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, cacheLocalPlayers);

            //If for some reason there are no local players wait and try to cutscene again
            yield return new WaitForSeconds(3f);
        }
        while (cacheLocalPlayers.Count == 0);

        // Cleared so the next Check can start a new cutscene.
        cutsceneCoroutine = null;
    }

    bool IsRequirementsMet()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                if (!requirements[i].IsRequirementsMet())
                {
                    return false;
                }
            }
        }

        return true;
    }
}
