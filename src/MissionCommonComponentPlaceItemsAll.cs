/*
 * Tracks several delivery spots, each completed when a matching dynamic object enters its trigger,
 * and plays a cutscene per spot. A final variable is applied when all spots are done. Entries
 * report deliveries to ServerComplete, which on the server sets the entry's bit in completeMask
 * and sends the mask to the other peers. Each peer then runs CheckComplete, which compares the
 * mask with each entry's local state. It either switches the entry to complete directly or plays
 * its cutscene, one at a time, checking again after each. At network start every entry is set up
 * and shown complete or not according to completeRequirements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

[Serializable]
public class MissionCommonComponentPlaceItemsAllData
{
    [SerializeField]
    private AssetReference[] dynamicObjectPrefabs;

    [SerializeField]
    private GameObject[] showWhenComplete;

    [SerializeField]
    private GameObject[] hideWhenComplete;

    [SerializeField]
    private CameraFocusTransition deliveredCameraFocus;

    [SerializeField, FMODUnity.EventRef]
    private string completeAnimationSound;

    [SerializeField]
    private Transform soundTransform;

    [SerializeField]
    private MissionCommonComponentAnimation preCompleteAnimation;

    [SerializeField]
    private MissionCommonComponentAnimation postCompleteAnimation;

    [SerializeField]
    private ColliderTriggerEvent objectDeliveryTrigger;


    /// <summary>
    /// Set when this peer's trigger accepts an object; after that the trigger and Check reject
    /// every object for this entry.
    /// </summary>
    private bool bIsCompleteWorld;
    /// <summary>
    /// Whether the show and hide objects are currently in their complete state; CheckComplete
    /// compares it with the mask.
    /// </summary>
    private bool bIsCompleteLocally;
    private MissionCommonComponentPlaceItemsAll placeItemsAll;

    /// <summary>
    /// Until this runs, placeItemsAll is null and deliveries are ignored; a missing trigger means
    /// this entry never detects a delivery.
    /// </summary>
    public void Setup(MissionCommonComponentPlaceItemsAll placeItemsAll)
    {
        this.placeItemsAll = placeItemsAll;
        if (objectDeliveryTrigger)
        {
            objectDeliveryTrigger.onTriggerEnter.AddListener(OnTriggerEnter);
        }
    }

    private void OnTriggerEnter(ColliderTriggerEvent trigger, Collider collider)
    {
        if (bIsCompleteWorld)
        {
            return;
        }

        // The component may sit on the collider or a parent; inactive objects are ignored.
        DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
        if (dynamicObject && dynamicObject.gameObject.activeInHierarchy)
        {
            if (Check(dynamicObject))
            {
                if (placeItemsAll)
                {
                    bIsCompleteWorld = true;
                    placeItemsAll.ServerComplete(this);
                    VanishComponent.VanishAndDestroy(dynamicObject.gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Puts the objects in their incomplete state, runs camera and pre-animation, then switches to
    /// complete before the post-animation. The sound needs local controllers, a non-empty event and
    /// a sound transform.
    /// </summary>
    public IEnumerator Complete(List<PlayerController> localControllers)
    {
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localControllers, false, false);

        SetComplete(false);

        if (deliveredCameraFocus)
        {
            yield return deliveredCameraFocus.SetToCamera(localControllers, true);
        }

        if (preCompleteAnimation)
        {
            preCompleteAnimation.PlayState();
            yield return new WaitUntil(() => { return preCompleteAnimation && !preCompleteAnimation.IsAnimationPlaying(); });
        }

        if(localControllers.Count > 0 && !string.IsNullOrEmpty(completeAnimationSound) && soundTransform)
        {
            RuntimeManager.PlayOneShot(completeAnimationSound, soundTransform.position);
        }
        SetComplete(true);

        if (postCompleteAnimation)
        {
            postCompleteAnimation.PlayState();
            yield return new WaitUntil(() => { return postCompleteAnimation && !postCompleteAnimation.IsAnimationPlaying(); });
        }

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, localControllers);
    }

    /// <summary>
    /// Shown objects take the flag and hidden objects take its inverse; a null array is skipped.
    /// </summary>
    public void SetComplete(bool bComplete)
    {
        bIsCompleteLocally = bComplete;
        if(showWhenComplete != null)
        {
            for(int i = 0; i < showWhenComplete.Length; i++)
            {
                showWhenComplete[i].SetActive(bComplete);
            }
        }

        if(hideWhenComplete != null)
        {
            for(int i = 0; i < hideWhenComplete.Length; i++)
            {
                hideWhenComplete[i].SetActive(!bComplete);
            }
        }
    }

    public bool IsCompleteLocally()
    {
        return bIsCompleteLocally;
    }

    /// <summary>
    /// A null prefab array accepts any dynamic object, while an empty array accepts none.
    /// </summary>
    public bool Check(DynamicObject dynamicObject)
    {
        if (bIsCompleteWorld)
        {
            return false;
        }

        if (dynamicObjectPrefabs is not null)
        {
            bool found = false;
            for(int i = 0; i < dynamicObjectPrefabs.Length; i++)
            {
                if (dynamicObjectPrefabs[i].AssetGUID == dynamicObject.GetAssetIdRaw())
                {
                    found = true;
                    break;
                }
            }
            return found;
        }
        return true;
    }
}

public class MissionCommonComponentPlaceItemsAll : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_COMPLETE_MASK_UPDATED;

    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;

    [SerializeField]
    private WobblyPlayerCharacterTrigger checkCompleteTrigger;

    [SerializeField]
    private MissionCommonComponentPlaceItemsAllData[] placeItemsData;

    [SerializeField]
    private MissionCommonComponentRequirement[] startRequirements;

    [SerializeField]
    [Tooltip("The requirements to make all placeitemsdata complete")]
    private MissionCommonComponentRequirement[] completeRequirements;

    [SerializeField]
    [Tooltip("The variable to set once all is complete")]
    private MissionCommonVarSetter onCompleteVarSet;

    /// <summary>
    /// Bit i set means placeItemsData[i] was delivered; an int holds 32 bits, which is where the
    /// 32-entry limit comes from.
    /// </summary>
    private int completeMask;

    /// <summary>
    /// Non-null while an entry's completion cutscene plays; CheckComplete starts no second one
    /// meanwhile.
    /// </summary>
    private Coroutine cutsceneComplete;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        checkCompleteTrigger.onLocalPlayerEnter += OnLocalPlayerEntered;

        // True when completeRequirements is null or every entry passes; the loop does not stop at
        // the first failure.
        bool bComplete = true;
        if (completeRequirements != null)
        {
            for(int i = 0; i < completeRequirements.Length; i++)
            {
                if (!completeRequirements[i].IsRequirementsMet())
                {
                    bComplete = false;
                }
            }
        }

        if (placeItemsData != null)
        {
            for (int i = 0; i < placeItemsData.Length; i++)
            {
                // Setup must precede any delivery so the trigger can report back to this owner.
                placeItemsData[i].Setup(this);
                placeItemsData[i].SetComplete(bComplete);
            }
        }
    }

    protected override void OnValidate()
    {
        base.OnValidate();
        if (!gameObject.GetComponentElseParent<HawkNetworkBehaviour>())
        {
            Debug.LogError(gameObject.name + " requires " + typeof(HawkNetworkBehaviour));
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_COMPLETE_MASK_UPDATED = networkObject.RegisterRPC(ClientCompleteMaskUpdated);
    }

    private void OnLocalPlayerEntered(PlayerCharacter character)
    {
        CheckComplete();
    }

    public void ServerComplete(MissionCommonComponentPlaceItemsAllData data)
    {
        // Only the server writes the mask. Clients rely on the RPC and run no local mask update
        // here.
        if(networkObject is null || !networkObject.IsServer())
        {
            return;
        }
        // Looked up by reference. For example, the third entry gives index 2, and the mask gains 1
        // << 2 = 4.
        int index = Array.IndexOf(placeItemsData, data);
        if (index >= 0)
        {
            completeMask |= (1 << index);
            // Others excludes the server itself, which is why CheckComplete is called directly
            // afterwards.
            networkObject.SendRPC(RPC_CLIENT_COMPLETE_MASK_UPDATED, true, RPCRecievers.Others, completeMask);
            CheckComplete();
        }
    }

    /// <summary>
    /// After one entry's cutscene ends, the handle is cleared and CheckComplete runs again, so the
    /// next pending entry gets its turn.
    /// </summary>
    private IEnumerator PlayCompleteItemDataCutscene(List<PlayerController> localControllers, MissionCommonComponentPlaceItemsAllData placeItem)
    {
        yield return placeItem.Complete(localControllers);

        cutsceneComplete = null;
        CheckComplete();
    }

    private void CheckComplete()
    {
        if (placeItemsData != null)
        {
            // Only logs; the loop still runs over the first 32 entries. C# masks int shift counts
            // to five bits, so 1 << 32 would equal 1.
            if(placeItemsData.Length > 32)
            {
                Debug.LogError("Max of 32 place items data allowed!");
            }
            int length = Mathf.Min(placeItemsData.Length, 32);

            List<PlayerController> localControllers = cutsceneRadius.GetPlayerControllers(true);
            bool bCanCutscene = HasStartRequirementsMet();

            bool bAllComplete = true;
            for (int i = 0; i < length; i++)
            {
                int mask = (1 << i);
                // An undelivered entry makes bAllComplete false, but the loop still handles later
                // delivered entries.
                if ((completeMask & mask) == 0)
                {
                    bAllComplete = false;
                    continue;
                }

                MissionCommonComponentPlaceItemsAllData placeItem = placeItemsData[i];
                bool bComplete = placeItem.IsCompleteLocally();
                if (!bComplete)
                {
                    // With no controllers nearby or start requirements unmet, the entry switches
                    // straight to complete with no cutscene.
                    if (localControllers.Count == 0 || !bCanCutscene)
                    {
                        placeItem.SetComplete(true);
                    }
                    else
                    {
                        // Returns either way, so at most one cutscene starts per call; later
                        // entries wait for the re-check at the end of the coroutine.
                        if (cutsceneComplete is null)
                        {
                            cutsceneComplete = StartCoroutine(PlayCompleteItemDataCutscene(localControllers, placeItem));
                            return;
                        }
                        else
                        {
                            return;
                        }
                    }
                }
            }

            // Reached only when no cutscene was started or pending. The variable is applied only
            // where controllers are nearby and start requirements pass.
            if (bAllComplete && localControllers.Count > 0 && bCanCutscene)
            {
                onCompleteVarSet.Apply(true);
            }
        }
    }

    private void ClientCompleteMaskUpdated(HawkNetReader reader, HawkRPCInfo info)
    {
        // Replaces the whole mask with the server's value, not merging it with local bits.
        completeMask = reader.ReadInt32();
        CheckComplete();
    }

    /// <summary>
    /// Null or empty start requirements count as met; otherwise every entry must pass.
    /// </summary>
    private bool HasStartRequirementsMet()
    {
        if (startRequirements is null)
        {
            return true;
        }

        for (int i = 0; i < startRequirements.Length; i++)
        {
            if (!startRequirements[i].IsRequirementsMet())
            {
                return false;
            }
        }

        return true;
    }
}
