/*
 * Links a PuzzleBeamEnd to a set of GUID-tagged objects. On a beam hit change it stores the state,
 * calls Set on every IWobblySetBool found on the GUIDComponents registered under setGuid, toggles
 * an optional object, and plays a one-shot sound on hits. It also registers with the GUID manager,
 * so when components with that GUID are assigned later, the stored state is applied to them too.
 */
using FMODUnity;
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleBeamPiller : MonoBehaviour
{
    [SerializeField]
    private PuzzleBeamEnd endBeam;

    /// <summary>
    /// Parsed with Guid.Parse in OnEnable, OnDisable and Set, so it must hold a valid GUID string,
    /// or Guid.Parse throws.
    /// </summary>
    [SerializeField]
    private string setGuid;

    [SerializeField]
    private GameObject showOnHit;

    [SerializeField]
    [EventRef]
    private string oneshotOnHit = "event:/Objects/Temple/Objects_LightPuzzle_Obelisk";

    /// <summary>
    /// Last beam state, kept so OnAssigned can apply it to components that register after the hit.
    /// </summary>
    private bool bSet;

    void Awake()
    {
        if (endBeam)
        {
            endBeam.onBeamHitChanged.AddListener(OnBeamHitChanged);
        }

        if(showOnHit)
        {
            showOnHit.SetActive(false);
        }
    }

    private void OnEnable()
    {
        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(Guid.Parse(setGuid), OnAssigned);
        }
    }

    private void OnDisable()
    {
        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(Guid.Parse(setGuid), OnAssigned);
        }
    }

    private void OnAssigned(GUIDComponent guidComponent)
    {
        Set(bSet);
    }

    /// <summary>
    /// The parameter shadows the field; the field is updated first so later OnAssigned calls see
    /// the new state.
    /// </summary>
    private void OnBeamHitChanged(bool bSet)
    {
        this.bSet = bSet;

        Set(bSet);

        if (showOnHit)
        {
            showOnHit.SetActive(bSet);
        }

        // The sound plays only when the beam arrives, not when it leaves.
        if (bSet)
        {
            RuntimeManager.PlayOneShot(oneshotOnHit, transform.position);
        }
    }

    private void Set(bool bSet)
    {
        List<GUIDComponent> setComponents = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(Guid.Parse(setGuid));
        if (setComponents != null)
        {
            foreach (GUIDComponent setComponent in setComponents)
            {
                IWobblySetBool setBool = setComponent.GetComponent<IWobblySetBool>();
                if (setBool != null)
                {
                    setBool.Set(bSet);
                }
            }
        }
    }
};
