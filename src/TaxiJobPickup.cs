/*
 * Runs a taxi pickup point: it reports vehicles entering its trigger, shows or hides per-player
 * objective markers, and switches its waiting NPCs and itself on or off. The server decides which
 * NPCs appear and whether the object is active, and mirrors activity to clients by RPC. Objective
 * visibility is applied directly for a local player; for a remote player the server forwards it to
 * the owning client, which reapplies it there. RegisterRPCs must run before any send, since the
 * byte IDs it stores select the handlers.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public class TaxiJobPickup : HawkNetworkBehaviour
{
    protected override void OnValidate()
    {
        base.OnValidate();
        // Keeps the serialized NPC array at exactly three slots whenever the inspector validates,
        // dropping extra entries and filling missing ones with null.
        System.Array.Resize(ref npcControllers, 3);
    }

    /// <summary>
    /// Handler IDs set by RegisterRPCs and passed to SendRPC to reach ClientSetActive or
    /// ClientSetObjectiveVisible on receivers.
    /// </summary>
    private byte RPC_CLIENT_SET_ACTIVE;
    private byte RPC_CLIENT_SET_OBJECTIVE_VISIBLE;

    public System.Action<TaxiJobPickup, PlayerVehicle> onVehicleEntered;

    [SerializeField]
    private ColliderTriggerEvent triggerEvent;
    [SerializeField]
    private PlayerNPCController[] npcControllers;

    [SerializeField]
    private PlayerVisibilityRenderer objectiveZoneVisibility;
    [SerializeField]
    private Sprite minimapIconSprite;
    [SerializeField]
    private Sprite worldIconSprite;

    [SerializeField]
    private StudioEventEmitter eventEmitter;
    /// <summary>
    /// Time and vehicle of the last accepted entry, used together to drop repeated hits from one
    /// vehicle.
    /// </summary>
    private float lastTriggerTime = 0;
    private PlayerVehicle playerVehicle;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_ACTIVE = networkObject.RegisterRPC(ClientSetActive);
        RPC_CLIENT_SET_OBJECTIVE_VISIBLE = networkObject.RegisterRPC(ClientSetObjectiveVisible);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if (triggerEvent)
        {
            triggerEvent.onTriggerEnter.AddListener(OnTriggerEnterEvent);
        }

        // Each assigned NPC starts hidden on this machine only, until ServerRefreshNPCs decides
        // which ones reappear.
        for (int i = 0; i < npcControllers.Length; i++)
        {
            if (npcControllers[i])
            {
                VanishComponent.SetVisibleLocal(npcControllers[i].gameObject, false);
            }
        }
    }

    private void OnTriggerEnterEvent(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // The collider may belong to a child object, so the vehicle is looked up on the collider
        // or its parents.
        PlayerVehicle otherPlayerVehicle = collider.GetComponentElseParent<PlayerVehicle>();
        if (otherPlayerVehicle)
        {
            // A different vehicle is accepted at once, but the same vehicle must wait 0.1 s; a
            // second collider of one car entering 0.05 s later is ignored.
            if (otherPlayerVehicle != playerVehicle || Time.time - lastTriggerTime >= 0.1f)
            {
                // No entry is reported while any NPC still carries the CharacterNPCRandomClothes
                // component that ServerRefreshNPCs adds.
                for (int i = 0; i < npcControllers.Length; i++)
                {
                    if (npcControllers[i].GetComponent<CharacterNPCRandomClothes>() != null)
                    {
                        return;
                    }
                }
                lastTriggerTime = Time.time;
                playerVehicle = otherPlayerVehicle;
                onVehicleEntered?.Invoke(this, otherPlayerVehicle);
            }
        }
    }

    /// <summary>
    /// On the player's own machine this applies the markers directly; on the server it sends the
    /// player's network ID and the flag to that player's owner.
    /// </summary>
    public void SetObjectiveZoneVisible(PlayerController playerController, bool bVisible)
    {
        if (playerController.IsLocal())
        {
            if (objectiveZoneVisibility)
            {
                if (bVisible)
                {
                    objectiveZoneVisibility.Show(playerController);
                }
                else
                {
                    objectiveZoneVisibility.Hide(playerController);
                }
            }

            if (worldIconSprite)
            {
                // The world icon is added on first use and gets its sprite only when it is
                // created.
                WorldIcon worldIcon = gameObject.GetComponent<WorldIcon>();
                if (!worldIcon)
                {
                    worldIcon = gameObject.AddComponent<WorldIcon>();
                    worldIcon.SetSprite(worldIconSprite);
                }

                if (worldIcon)
                {
                    if (bVisible)
                    {
                        worldIcon.Show(playerController);
                    }
                    else
                    {
                        worldIcon.Hide(playerController);
                    }
                }
            }
            if (minimapIconSprite)
            {
                MinimapIcon minimapIcon = gameObject.GetComponent<MinimapIcon>();
                if (!minimapIcon)
                {
                    minimapIcon = gameObject.AddComponent<MinimapIcon>();
                    minimapIcon.SetIcon(minimapIconSprite, MinimapCategory.ActiveJob);
                    minimapIcon.SetClampToMinimap(true);
                    // A new minimap icon is first hidden from everyone, so only players passed to
                    // Show see it.
                    minimapIcon.HideAll();
                }
                if (minimapIcon)
                {
                    if (bVisible)
                    {
                        minimapIcon.Show(playerController);
                    }
                    else
                    {
                        minimapIcon.Hide(playerController);
                    }
                }
            }
        }
        else if(networkObject != null && networkObject.IsServer())
        {
            // The argument order, ID then flag, must match the reads in ClientSetObjectiveVisible.
            networkObject.SendRPC(RPC_CLIENT_SET_OBJECTIVE_VISIBLE, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), bVisible);
        }
    }

    public void ServerRefreshNPCs()
    {
        if (networkObject != null && networkObject.IsServer())
        {            
            int howManyNpcs = 0;
            bool[] bNPCValues = new bool[npcControllers.Length];
            for (int i = 0; i < npcControllers.Length; i++)
            {
                // Each NPC gets an independent coin flip, so any subset of the slots may be
                // chosen.
                bool bEnabled = UnityEngine.Random.value >= 0.5f;
                if (bEnabled)
                {
                    howManyNpcs++;
                }

                bNPCValues[i] = bEnabled;
            }

            // Forces at least one chosen slot; if all three NPCs roll off, a random index from 0
            // to 2 is set on.
            if (howManyNpcs == 0)
            {
                bNPCValues[UnityEngine.Random.Range(0, bNPCValues.Length)] = true;
            }

            for (int i = 0; i < npcControllers.Length; i++)
            {
                // Only NPCs with character customization change: chosen ones reappear and get
                // random clothes, and the rest vanish.
                if (npcControllers[i].GetCharacterCustomize())
                {
                    if (bNPCValues[i])
                    {
                        VanishComponent.Reappear(npcControllers[i].gameObject);
                        npcControllers[i].gameObject.AddComponent<CharacterNPCRandomClothes>();
                    }
                    else
                    {
                        VanishComponent.Vanish(npcControllers[i].gameObject);
                    }
                }
            }
        }
    }

    public void SetGameObjectActive(bool bActive)
    {
        if (networkObject == null)
        {
            return;
        }
        if (networkObject.IsServer())
        {
            // The server broadcasts and then applies the change itself, because ClientSetActive
            // returns early on the server.
            networkObject.SendRPC(RPC_CLIENT_SET_ACTIVE, true, RPCRecievers.AllClients, bActive);
            SetGameObjectActive_Internal(bActive);
        }
        else
        {
            Debug.LogError("Only the server can set this object to active or not");
        }
    }

    private void SetGameObjectActive_Internal(bool bActive)
    {
        // The FMOD emitter is started or stopped along with the object, so its sound follows the
        // active state.
        gameObject.SetActive(bActive);
        if (eventEmitter)
        {
            if (bActive)
            {
                eventEmitter.Play();
            }
            else
            {
                eventEmitter.Stop();
            }
        }
    }

    public void ServerVanishNPCS()
    {
        if(networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        for (int i = 0; i < npcControllers.Length; i++)
        {
            if (npcControllers[i].gameObject.activeSelf)
            {
                VanishComponent.Vanish(npcControllers[i].gameObject);
            }
        }
    }


    private void ClientSetObjectiveVisible(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        // The network ID is read first, and the flag is read and applied only when that ID names
        // the local player.
        PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (playerController)
        {
            if (playerController.IsLocal())
            {
                bool bVisible = reader.ReadBoolean();
                SetObjectiveZoneVisible(playerController, bVisible);
            }
        }
    }

    private void ClientSetActive(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        SetGameObjectActive_Internal(reader.ReadBoolean());
    }

    /// <summary>
    /// Returns the serialized array itself, so changes made by a caller affect this pickup.
    /// </summary>
    public PlayerNPCController[] GetNPCs()
    {
        return npcControllers;
    }

}
