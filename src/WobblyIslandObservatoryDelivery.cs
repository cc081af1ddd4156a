/*
 * Detects a delivered moon-boots box and, once a client confirms, removes the box and plays a
 * dialog that reports the delivery to the mission. Only the server listens to the trigger. When a
 * matching object enters, it gathers nearby players, sends each player's owner a confirmation
 * request and waits up to three seconds. A client that has the codes done and local players nearby
 * replies to the server and starts the dialog. The reply removes the entry from
 * awaitingClientConfirmation, which makes the server's wait destroy the box; with no reply in
 * time, the box is left in place.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class WobblyIslandObservatoryDelivery : HawkNetworkSubBehaviour
{
    [SerializeField]
    private float playerDistanceRadius = 100f;

    [SerializeField] 
    private DynamicObject moonBootsBoxPrefab = null;

    [SerializeField] 
    private ColliderTriggerEvent moonBootsDeliveryTrigger = null;

    [SerializeField] 
    private MissionDialogScriptableObject dialog = null;
    [SerializeField]
    private CameraFocusTransition cameraFocus = null;

    /// <summary>
    /// Keyed by the box's network ID, with the players that were asked as the value; a present key
    /// means the server is still waiting.
    /// </summary>
    private Dictionary<uint, List<PlayerController>> awaitingClientConfirmation = new Dictionary<uint, List<PlayerController>>();

    private Coroutine dialogCoroutine = null;

    private float lastDeliveryTime = 0f;
    private DynamicObject previousObjectCheck = null;


    private byte RPC_CLIENT_CONFIRM_DELIVERY;
    private byte RPC_SERVER_CONFIRM_DELIVERY;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_CONFIRM_DELIVERY = networkObject.RegisterRPC(ClientConfirmDelivery);
        RPC_SERVER_CONFIRM_DELIVERY = networkObject.RegisterRPC(ServerConfirmDelivery);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // Only the server subscribes, so delivery detection runs in one place.
        if(networkObject.IsServer() && moonBootsDeliveryTrigger != null)
        {
            moonBootsDeliveryTrigger.onTriggerEnter.AddListener(OnMoonBootsDeliveryTriggerEnter);
        }
    }

    private Coroutine deliverCoroutine = null;
    private void OnMoonBootsDeliveryTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // A running deliverCoroutine blocks any second delivery until the current confirmation
        // finishes.
        if (deliverCoroutine != null || networkObject is null) return;

        DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
        if (dynamicObject)
        {
            // Debounce: the same object re-entering within 0.5 s is ignored, so entries at 10.0 s
            // and 10.3 s run the check once, while a different object passes at once.
            if (previousObjectCheck != dynamicObject || Time.time - lastDeliveryTime >= 0.5f)
            {
                lastDeliveryTime = Time.time;
                previousObjectCheck = dynamicObject;
                // Check if is moon boots
                if (moonBootsBoxPrefab && moonBootsBoxPrefab.GetAssetId() == dynamicObject.GetAssetId())
                {
                    // Cool deliver the package!
                    deliverCoroutine = StartCoroutine(DeliverEnumerator(dynamicObject));
                }
            }
        }
    }

    private IEnumerator DeliverEnumerator(DynamicObject dynamicObject)
    {
        // With no nearby players, nothing is sent and the coroutine only clears its handle.
        List<PlayerController> localPlayerOwners = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(transform.position, playerDistanceRadius, false);
        if(localPlayerOwners.Count > 0)
        {
            uint networkID = dynamicObject.networkObject.GetNetworkID();
            // The key is gone again before the coroutine ends on either path, and deliverCoroutine
            // allows only one wait at a time, so this Add starts clean.
            awaitingClientConfirmation.Add(networkID, localPlayerOwners);
            float waitStartTime = Time.time;

            // Send to the other players
            for (int i = 0; i < localPlayerOwners.Count; i++)
            {
                // Each request goes to the owning connection of a nearby player's network object.
                networkObject.SendRPC(RPC_CLIENT_CONFIRM_DELIVERY, localPlayerOwners[i].networkObject.GetOwner(), networkID);
            }

            // Poll once per frame until 3 seconds pass or a confirmation removes the key.
            while (Time.time - waitStartTime < 3f && awaitingClientConfirmation.ContainsKey(networkID))
            {
                yield return null;
            }

            // A key that is still present means time ran out, so drop it and keep the box.
            if (awaitingClientConfirmation.ContainsKey(networkID))
            {
                awaitingClientConfirmation.Remove(networkID);
            }
            else
            {
                if (dynamicObject)
                {
                    dynamicObject.DestroyGameObject();
                }
            }
        }

        deliverCoroutine = null;
    }

    private IEnumerator PlayDialog(List<PlayerController> localControllers)
    {
        yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, localControllers, cameraFocus, dialog);
        // Clearing the handle lets ClientConfirmDelivery accept a new request.
        dialogCoroutine = null;
        WorldMissionWobblyIslandObservatory observatoryMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandObservatory>();
        if (observatoryMission)
        {
            observatoryMission.OnDelivered();
        }
    }

    private void ServerConfirmDelivery(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();
        // Removing the key ends the wait loop in DeliverEnumerator, which then destroys the box.
        awaitingClientConfirmation.Remove(networkID);
    }
    private void ClientConfirmDelivery(HawkNetReader reader, HawkRPCInfo info)
    {
        // While a dialog is playing, further requests are ignored and no confirmation is sent
        // back.
        if (dialogCoroutine != null) return;
        WorldMissionWobblyIslandObservatory observatoryMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandObservatory>();
        if (observatoryMission && observatoryMission.HasDoneCorrectCodes())
        {
            List<PlayerController> localPlayerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(transform.position, playerDistanceRadius, true);
            if (localPlayerControllers.Count > 0)
            {
                // The ID is read only when replying and is echoed back unchanged so the server can
                // match it.
                uint networkID = reader.ReadUInt32();
                networkObject.SendRPC(RPC_SERVER_CONFIRM_DELIVERY, RPCRecievers.Server, networkID);
                dialogCoroutine = StartCoroutine(PlayDialog(localPlayerControllers));
            }
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(transform.position, playerDistanceRadius);
    }
}
