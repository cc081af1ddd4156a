/*
 * Shows at most one group of objects chosen by requirements, or a default group when no group
 * qualifies. The component subscribes each MissionCommonComponentVisibilitySwitchData entry to
 * requirement changes in Start and unsubscribes in OnDestroy, so it keeps listening while
 * disabled. Each Check walks the entries in order: the first entry whose requirements all hold is
 * shown, later entries are forced hidden, and the default objects are shown only when no entry
 * held.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Assertions;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

[Serializable]
public class MissionCommonComponentVisibilitySwitchData
{
    [SerializeField]
    private GameObject[] showGameObjects;

    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;

    /// <summary>
    /// With bForceDisabled the requirements are not evaluated and the objects are hidden. Otherwise
    /// the objects follow the requirements, and the result is returned so the caller can suppress
    /// later entries; no or empty requirements count as met.
    /// </summary>
    public bool Check(bool bForceDisabled = false)
    {
        if (!bForceDisabled)
        {
            //Check requirements
            bool bSetActive = true;
            if (requirements != null)
            {
                for (int i = 0; i < requirements.Length; i++)
                {
                    if (!requirements[i].IsRequirementsMet())
                    {
                        bSetActive = false;
                        break;
                    }
                }
            }
            
            if (showGameObjects != null)
            {
                for (int i = 0; i < showGameObjects.Length; i++)
                {
                    showGameObjects[i].SetActive(bSetActive);
                }
            }

            return bSetActive;
        }
        else
        {
            if (showGameObjects != null)
            {
                for (int i = 0; i < showGameObjects.Length; i++)
                {
                    showGameObjects[i].SetActive(false);
                }
            }
            return false;
        }

    }

    public void Setup(WorldMissionCommon.OnMissionCommonVariableChanged changedCallback)
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].SetupVariableChangeCallback(changedCallback);
            }
        }
    }

    public void Unsetup(WorldMissionCommon.OnMissionCommonVariableChanged changedCallback)
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].UnsetupVariableChangeCallback(changedCallback);
            }
        }
    }
}

public class MissionCommonComponentVisibilitySwitch : MonoBehaviour
{
    [SerializeField]
    private MissionCommonComponentVisibilitySwitchData[] datas;

    [SerializeField]
    private GameObject[] defaultShowGameObjects;

    private WorldMissionCommon.OnMissionCommonVariableChanged changedCallback;

    private void Start()
    {
        // Stored so the same delegate is used for Setup and for Unsetup in OnDestroy.
        changedCallback = OnVariableChanged;

        if (datas != null)
        {
            for (int i = 0; i < datas.Length; i++)
            {
                datas[i].Setup(changedCallback);
            }
        }

        Check();
    }

    void Check()
    {
        // Becomes true at the first entry that shows, and is then passed to every later entry.
        // Example: with A unmet, B met and C met, A is hidden, B shown, C forced hidden, and the
        // defaults hidden.
        bool bOverride = false;
        //Find the first to see if setactive.
        if (datas != null)
        {
            for (int i = 0; i < datas.Length; i++)
            {
                if (datas[i].Check(bOverride))
                {
                    bOverride = true;
                }
            }
        }

        if (defaultShowGameObjects != null)
        {
            for (int i = 0; i < defaultShowGameObjects.Length; i++)
            {
                defaultShowGameObjects[i].SetActive(!bOverride);
            }
        }
        
    }

    private void OnDestroy()
    {
        if (datas != null)
        {
            for (int i = 0; i < datas.Length; i++)
            {
                datas[i].Unsetup(changedCallback);
            }
        }
    }

    private void OnVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        Check();
    }
}
