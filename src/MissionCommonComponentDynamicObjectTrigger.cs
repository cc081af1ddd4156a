/*
 * Accepts networked objects dropped into a collider when they match configured delivery data, then
 * applies that data's variable setters and removes the object. The peer whose trigger fires
 * broadcasts the object's network ID. Each receiver checks that the object is active, that players
 * are in its radius, and that a data entry's requirements are met and matches. It then applies the
 * setters, plays a sound and sends a confirmation RPC that hides or vanishes the object and
 * requests its network destruction. MissionCommonDynamicObjectData holds the match rules: an
 * optional GUID among the object's child GUIDComponents, and a list of addressable prefab GUIDs.
 */
using System;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

[Serializable]
public class MissionCommonDynamicObjectData
{
    [SerializeField]
    private AssetReference[] dynamicObjectPrefabs;

    [SerializeField]
    private string requiredGUIDStr;

    [SerializeField]
    private MissionCommonVarSetter[] variableSetters;

    [SerializeField]
    [Tooltip("Requirements for the item to be delivered")]
    private MissionCommonComponentRequirement[] requirements;

    /// <summary>
    /// One list shared by every instance; Contains clears it before filling it, so its contents are
    /// only valid inside one call.
    /// </summary>
    private static readonly System.Collections.Generic.List<GUIDComponent> Cache = new System.Collections.Generic.List<GUIDComponent>();

    public void ApplySetVariable()
    {
        if(variableSetters is null)
        {
            return;
        }

        for(int i = 0; i < variableSetters.Length; i++)
        {
            variableSetters[i].Apply(true);
        }
    }

    /// <summary>
    /// Both rules must pass. If requiredGUIDStr is set, some child GUIDComponent must carry that
    /// exact string. The object's raw asset id must also equal one prefab's AssetGUID. For example,
    /// a matching GUID with a null prefab array still returns false.
    /// </summary>
    public bool Contains(HawkNetworkBehaviour networkBehaviour)
    {
        // An empty or null GUID string skips the GUID rule entirely.
        if (!string.IsNullOrEmpty(requiredGUIDStr))
        {
            Cache.Clear();
            networkBehaviour.GetComponentsInChildren<GUIDComponent>(Cache);
            bool found = false;
            foreach(GUIDComponent guidComponent in Cache)
            {
                if (!guidComponent)
                {
                    continue;
                }

                if(guidComponent.GetGUIDString() == requiredGUIDStr)
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                return false;
            }
        }

        if(dynamicObjectPrefabs is not null)
        {
            for(int i = 0; i < dynamicObjectPrefabs.Length; i++)
            {
                if (dynamicObjectPrefabs[i].AssetGUID == networkBehaviour.GetAssetIdRaw())
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Null or empty requirements count as met; otherwise every entry must pass.
    /// </summary>
    public bool HasRequirementsBeenMet()
    {
        if(requirements is null)
        {
            return true;
        }

        for(int i = 0; i < requirements.Length; i++)
        {
            if (!requirements[i].IsRequirementsMet())
            {
                return false;
            }
        }

        return true;
    }
}

public class MissionCommonComponentDynamicObjectTrigger : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_CHECK_OBJECT;
    private byte RPC_SERVER_CONFIRM_OBJECT;

    [SerializeField]
    private bool bShouldDestroyObjectOnDeliver = true;

    [SerializeField]
    private MissionCommonDynamicObjectData[] dynamicObjectDatas;

    [SerializeField]
    private ColliderTriggerEvent colliderTriggerEvent;

    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;

    [SerializeField]
    private bool bUseVanishSystem;

    [SerializeField, FMODUnity.EventRef]
    private string playOnTriggerSound;

    /// <summary>
    /// Debounce state: the last accepted object and when it was accepted, so several colliders of
    /// one object entering together send a single RPC.
    /// </summary>
    private HawkNetworkBehaviour previousBehaviour;
    private float previousObjectTime;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_CHECK_OBJECT = networkObject.RegisterRPC(ClientCheckObject);
        RPC_SERVER_CONFIRM_OBJECT = networkObject.RegisterRPC(ServerConfirmObject);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        colliderTriggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
    }

    protected override void OnValidate()
    {
        base.OnValidate();
        if (!gameObject.GetComponentElseParent<HawkNetworkBehaviour>())
        {
            if (gameObject.scene.IsValid())
            {
                Debug.LogError(gameObject.name + " needs a " + typeof(HawkNetworkBehaviour) + " to function properly");
            }
        }
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        HawkNetworkBehaviour networkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        if (!networkBehaviour)
        {
            return;
        }

        // For example, accepted at t=10.0: a re-entry at 10.3 is ignored, and one at 10.6 is
        // handled. Ignored entries do not refresh the timestamp.
        if (networkBehaviour == previousBehaviour && Time.time - previousObjectTime < 0.5f)
        {
            return;
        }

        previousObjectTime = Time.time;
        previousBehaviour = networkBehaviour;
        
        bool found = false;
        // Only the match rules are tested here; requirements are checked on each receiver in
        // ClientCheckObject.
        for(int i = 0; i < dynamicObjectDatas.Length; i++)
        {
            if (dynamicObjectDatas[i].Contains(networkBehaviour))
            {
                found = true;
                break;
            }
        }

        if (found)
        {
            networkObject.SendRPC(RPC_CLIENT_CHECK_OBJECT, RPCRecievers.All, networkBehaviour.networkObject.GetNetworkID());
        }
    }

    private void ClientCheckObject(HawkNetReader reader, HawkRPCInfo info)
    {
        // The sender wrote the delivered object's network ID as the only payload.
        uint objectID = reader.ReadUInt32();

        HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(objectID);
        // The object may be gone or already hidden by an earlier delivery, in which case nothing
        // is applied twice.
        if (!networkBehaviour || !networkBehaviour.gameObject.activeInHierarchy)
        {
            return;
        }

        // Receivers with no controllers in the radius do nothing, so setters and sound happen only
        // where players are nearby.
        if(cutsceneRadius.GetPlayerControllers(true).Count == 0)
        {
            return;
        }

        bool found = false;
        // No break: every matching entry whose requirements pass applies its setters and plays the
        // sound, so two matching entries play it twice.
        for (int i = 0; i < dynamicObjectDatas.Length; i++)
        {
            if (!dynamicObjectDatas[i].HasRequirementsBeenMet())
            {
                continue;
            }

            if (!dynamicObjectDatas[i].Contains(networkBehaviour))
            {
                continue;
            }

            dynamicObjectDatas[i].ApplySetVariable();
            found = true;

            if (!string.IsNullOrEmpty(playOnTriggerSound))
            {
                FMODUnity.RuntimeManager.PlayOneShot(playOnTriggerSound, networkBehaviour.transform.position);
            }
        }
        
        if (found)
        {
            // Hidden at once here when destruction is on and vanishing is off; the vanish effect
            // is left to ServerConfirmObject.
            if (bShouldDestroyObjectOnDeliver && !bUseVanishSystem)
            {
                networkBehaviour.gameObject.SetActive(false);
            }
            networkObject.SendRPC(RPC_SERVER_CONFIRM_OBJECT, RPCRecievers.LocalAndAllWhoPingedThis, networkBehaviour.networkObject.GetNetworkID());
        }
    }

    /// <summary>
    /// Does nothing when destruction on delivery is off. Otherwise it vanishes or deactivates the
    /// object, then requests network destruction with a delay argument of 1.0.
    /// </summary>
    private void ServerConfirmObject(HawkNetReader reader, HawkRPCInfo info)
    {
        HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
        if (!networkBehaviour || !bShouldDestroyObjectOnDeliver)
        {
            return;
        }

        if (bUseVanishSystem)
        {
            VanishComponent.Vanish(networkBehaviour.gameObject);
        }
        else
        {
            networkBehaviour.gameObject.SetActive(false);
        }

        networkBehaviour.networkObject.Destroy(1.0f);
    }
}
