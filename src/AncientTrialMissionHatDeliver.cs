/*
 * Removes a delivered hat once a client confirms that the delivery counts. Only the server listens
 * to the trigger. For each new hat object it asks the owner of each player controller in the
 * radius to check it, and it keeps the hat's network ID pending for one second. A client accepts a
 * check only from the host, verifies the asset and the mission state, broadcasts a confirmation
 * and plays the trial door cutscene. The server then destroys the hat if its ID is still pending.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class AncientTrialMissionHatDeliver : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Message ids returned by RegisterRPC, used when sending the two RPCs.
    /// </summary>
    private byte RPC_CLIENT_CHECK_HAT;
    private byte RPC_SERVER_CONFIRM_HAT;

    [SerializeField]
    private ColliderTriggerEvent colliderTrigger;
    [SerializeField]
    private DynamicObject dynamicHatPrefab;

    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;

    /// <summary>
    /// Network IDs of hats awaiting confirmation. An ID is removed after one second or on the first
    /// confirmation, and it also blocks duplicate checks of the same hat.
    /// </summary>
    private List<uint> checkingObjects = new List<uint>();

    private DynamicObject previousObject;
    private float lastCollideTime = 0;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_CHECK_HAT = networkObject.RegisterRPC(ClientCheckHat);
        RPC_SERVER_CONFIRM_HAT = networkObject.RegisterRPC(ServerConfirmHat);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer() && colliderTrigger)
        {
            colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEnter);
        }
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
        // A hat is matched by asset id against the prefab and must have a network object, because
        // its network ID is what gets sent.
        if(dynamicObject && dynamicHatPrefab && (dynamicObject.GetAssetId() == dynamicHatPrefab.GetAssetId()) && dynamicObject.networkObject != null)
        {
            // Throttles repeated collisions from the same hat
            if (Time.time - lastCollideTime >= 0.5f || previousObject != dynamicObject)
            {
                // For example, the same hat touching at 10.0 s and again at 10.3 s is ignored the
                // second time and passes at 10.6 s; a different hat passes at once.
                previousObject = dynamicObject;
                lastCollideTime = Time.time;
                uint networkId = dynamicObject.networkObject.GetNetworkID();
                if (!checkingObjects.Contains(networkId))
                {
                    checkingObjects.Add(networkId);
                    StartCoroutine(HatChecking(dynamicObject));
                }
            }
        }
    }

    private IEnumerator HatChecking(DynamicObject hatObject)
    {
        if (!cutsceneRadius)
        {
            yield break;
        }

        uint networkid = hatObject.networkObject.GetNetworkID();
        System.Guid assetId = hatObject.GetAssetId();

        // One RPC is sent per controller, addressed to that controller's owner, and carries the
        // network ID followed by the asset GUID.
        List<PlayerController> controllers = cutsceneRadius.GetPlayerControllers(false, null);
        for (int i = 0; i < controllers.Count; i++)
        {
            networkObject.SendRPC(RPC_CLIENT_CHECK_HAT, controllers[i].networkObject.GetOwner(), networkid, assetId);
        }

        // After one second the ID is dropped, so later confirmations are ignored and the same hat
        // can start a new check.
        yield return new WaitForSeconds(1.0f);

        checkingObjects.Remove(networkid);
        yield break;
    }

    private void ServerConfirmHat(HawkNetReader reader, HawkRPCInfo info) 
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        uint networkId = reader.ReadUInt32();
        // Remove succeeds only for a pending ID, so repeated confirmations destroy the hat at most
        // once.
        if (checkingObjects.Remove(networkId))
        {
            HawkNetworkObject netObject = HawkNetworkManager.DefaultInstance.FindNetworkObject(networkId);
            if (netObject != null)
            {
                netObject.Destroy();
            }
        }
    }

    private void ClientCheckHat(HawkNetReader reader, HawkRPCInfo info)
    {
        // Checks sent by anyone other than the host are ignored.
        if (!info.sender.IsHost)
        {
            return;
        }

        uint networkId = reader.ReadUInt32();
        // Read in the same order the server wrote them: the network ID first, then the asset GUID.
        System.Guid assetGuid = reader.ReadGUID();

        if (dynamicHatPrefab && dynamicHatPrefab.GetAssetId() == assetGuid)
        {
            WorldMissionWobblyIslandAncientTrials mission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();
            // The hat is accepted only if it has not been delivered yet and all scrolls have been
            // played as delivered.
            if (mission && (!mission.HasDeliveredHat() && mission.HasPlayedAllScrollsDelivered()))
            {
                // Sent to all, but only the server instance acts on it.
                networkObject.SendRPC(RPC_SERVER_CONFIRM_HAT, RPCRecievers.IncludeAll, networkId);

                mission.PlayTrialDoorCutscene();
            }
        }
    }
}
