/*
 * Toggles two groups of objects by whether all requirements are met: showWhenComplete is shown
 * when they are, showWhenNotComplete when they are not. The state is evaluated at enable and on
 * every requirement variable change. Objects are only touched on the first evaluation or when the
 * result changes, and later switches can go through VanishComponent instead of SetActive.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Assertions;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

public class MissionCommonComponentVisibility : MonoBehaviour
{
    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;

    [SerializeField]
    private GameObject[] showWhenComplete;

    [SerializeField]
    private GameObject[] showWhenNotComplete;

    [SerializeField]
    private bool bUseVanishSystem = false;

    /// <summary>
    /// Created once in Awake, so the same delegate object is passed to setup and unsetup.
    /// </summary>
    private WorldMissionCommon.OnMissionCommonVariableChanged callback;
    
    private bool bChecked = false;
    private bool bPreviousComplete = false;


    private void Awake()
    {
        callback = new WorldMissionCommon.OnMissionCommonVariableChanged(OnRequirementVariableChanged);
    }

    private void OnEnable()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].SetupVariableChangeCallback(callback);
            }

            // Only reached with a non-null requirements array; without one, nothing is evaluated.
            CheckComplete();
        }
    }

    private void OnDisable()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].UnsetupVariableChangeCallback(callback);
            }
        }
    }

    void OnRequirementVariableChanged(WorldMissionCommon mission, string variableGUID, int variableValue)
    {
        CheckComplete();
    }

    void CheckComplete()
    {
        //Check to see if this is complete or not.
        bool bComplete = true;
        // An empty requirements array leaves bComplete true.
        for (int i = 0; i < requirements.Length; i++)
        {
            if (!requirements[i].IsRequirementsMet())
            {
                bComplete = false;
                break;
            }
        }

        // bChecked false marks the first evaluation since the component was created, which always
        // applies the state; after that only a change of result does.
        if (!bChecked || bComplete != bPreviousComplete)
        {
            bPreviousComplete = bComplete;

            // The vanish path needs bChecked, so the first evaluation always uses SetActive even
            // when bUseVanishSystem is set; only later changes vanish or reappear.
            if (bUseVanishSystem && bChecked)
            {
                if (bComplete)
                {
                    for (int i = 0; i < showWhenComplete.Length; i++)
                    {
                        VanishComponent.ReappearLocal(showWhenComplete[i]);
                    }

                    for (int i = 0; i < showWhenNotComplete.Length; i++)
                    {
                        VanishComponent.VanishLocal(showWhenNotComplete[i]);
                    }
                }
                else
                {
                    for (int i = 0; i < showWhenComplete.Length; i++)
                    {
                        VanishComponent.VanishLocal(showWhenComplete[i]);
                    }

                    for (int i = 0; i < showWhenNotComplete.Length; i++)
                    {
                        VanishComponent.ReappearLocal(showWhenNotComplete[i]);
                    }
                }
            }
            else
            {
                for (int i = 0; i < showWhenComplete.Length; i++)
                {
                    showWhenComplete[i].gameObject.SetActive(bComplete);
                }

                for (int i = 0; i < showWhenNotComplete.Length; i++)
                {
                    showWhenNotComplete[i].gameObject.SetActive(!bComplete);
                }
            }
            
            bChecked = true;
        }
    }
}
