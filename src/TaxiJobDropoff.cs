/*
 * Runs a taxi drop-off zone. Its trigger reports each entering vehicle through onVehicleEntered,
 * skipping repeats from the same vehicle within 0.1 seconds. The zone, world icon and minimap icon
 * are shown or hidden per player. This happens directly for the local player, or through a server
 * RPC to the player's owner. The server queues drop-offs as clothes snapshots, and a single
 * coroutine plays them one at a time. For each one it dresses up to three placed NPCs and makes
 * them reappear, starts the sound on all peers, waits six seconds, vanishes them, stops the sound
 * and waits one second.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Clothes snapshot for one queued drop-off, one entry per passenger; an entry stays null when that
/// controller or its customize component was missing.
/// </summary>
internal class TaxiJobDropoffNPCData
{
    public PlayerClothesData[] npcClothes;
}

[DisallowMultipleComponent]
public class TaxiJobDropoff : HawkNetworkBehaviour
{
    /// <summary>
    /// Number of placed NPC slots; OnValidate sizes npcControllers to this, and DropOffUpdate picks
    /// from the three slot indices 0, 1 and 2.
    /// </summary>
    private const int MaxNPCs = 3;

    private byte RPC_CLIENT_SET_OBJECTIVE_VISIBLE;
    private byte RPC_CLIENT_DROPOFF_EVENT;

    /// <summary>
    /// Raised by OnTriggerEnterEvent with this drop-off and the vehicle that entered.
    /// </summary>
    public Action<TaxiJobDropoff, PlayerVehicle> onVehicleEntered;

    [SerializeField]
    private ColliderTriggerEvent triggerEvent;

    [SerializeField]
    private PlayerVisibilityRenderer objectiveZoneVisibility;

    [SerializeField]
    private PlayerNPCController[] npcControllers;

    [SerializeField]
    private BaseParticle npcVanishParticlePrefab;

    [SerializeField]
    private Sprite minimapIconSprite;

    [SerializeField]
    private Sprite worldIconSprite;

    [SerializeField]
    private FMODUnity.StudioEventEmitter eventEmitter;

    /// <summary>
    /// Used together with playerVehicle to skip repeated triggers from the same vehicle within 0.1
    /// seconds.
    /// </summary>
    private float lastTriggerTime;
    private PlayerVehicle playerVehicle;
    /// <summary>
    /// Pending drop-offs, played one at a time by DropOffUpdate.
    /// </summary>
    private Queue<TaxiJobDropoffNPCData> dropOffQueue = new Queue<TaxiJobDropoffNPCData>();
    /// <summary>
    /// Non-null while DropOffUpdate is running, so a second coroutine is never started alongside
    /// it.
    /// </summary>
    private Coroutine dropOffUpdateCoroutine;

    protected override void Start()
    {
        base.Start();
    }

    protected override void OnValidate()
    {
        base.OnValidate();
        // Keeps the inspector array at exactly MaxNPCs entries, truncating extra entries or
        // padding with null.
        Array.Resize(ref npcControllers, MaxNPCs);
    }

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_OBJECTIVE_VISIBLE = networkObject.RegisterRPC(ClientSetObjectiveVisible);
        RPC_CLIENT_DROPOFF_EVENT = networkObject.RegisterRPC(ClientDropOffEvent);
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        for (int i = 0; i < npcControllers.Length; i++)
        {
            if (npcControllers[i])
            {
                // The NPCs start hidden on each peer and appear only during a drop-off.
                VanishComponent.SetVisibleLocal(npcControllers[i].gameObject, false);
            }
        }

        if (triggerEvent)
        {
            triggerEvent.onTriggerEnter.AddListener(OnTriggerEnterEvent);
        }
    }

    private void OnTriggerEnterEvent(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // The collider may belong to a child object of the vehicle, so the lookup also checks
        // parents.
        PlayerVehicle collidingPlayerVehicle = collider.GetComponentElseParent<PlayerVehicle>();
        if (collidingPlayerVehicle)
        {
            // Example: vehicle A enters at 10.00 s and another of its colliders at 10.05 s is
            // skipped; vehicle B entering at 10.05 s fires at once because it differs.
            if (collidingPlayerVehicle != playerVehicle || Time.time - lastTriggerTime >= 0.1f)
            {
                lastTriggerTime = Time.time;
                playerVehicle = collidingPlayerVehicle;
                onVehicleEntered?.Invoke(this, collidingPlayerVehicle);
            }
        }
    }

    public void SetObjectiveZoneVisible(PlayerController playerController, bool bVisible)
    {
        // The local player's visuals change directly. On the server, a non-local player is
        // forwarded to its owner, and ClientSetObjectiveVisible calls back in there.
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
                // The icon component is added the first time it is needed, and its sprite is set
                // only at creation.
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
                    // A new minimap icon starts hidden for everyone and is then shown only to the
                    // players passed in.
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
        else if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_OBJECTIVE_VISIBLE, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), bVisible);
        }
    }

    public void ServerEnqueuDropoff(List<PlayerNPCController> controllers)
    {
        TaxiJobDropoffNPCData npcData = new TaxiJobDropoffNPCData();
        npcData.npcClothes = new PlayerClothesData[controllers.Count];

        // More than three passengers logs an error and drops the whole request, so nothing is
        // queued.
        if (controllers.Count > MaxNPCs)
        {
            Debug.LogError("Max allowed npcs is " + MaxNPCs.ToString() + " and you have " + controllers.Count.ToString());
            return;
        }

        for (int i = 0; i < controllers.Count; i++)
        {
            if (controllers[i])
            {
                CharacterCustomize characterCustomize = controllers[i].GetCharacterCustomize();
                if (characterCustomize)
                {
                    // Clothes index i matches controller index i, so the array has the same length
                    // as the passenger list.
                    npcData.npcClothes[i] = characterCustomize.GetClothesData();
                }
            }
        }

        dropOffQueue.Enqueue(npcData);

        if (dropOffUpdateCoroutine == null)
        {
            // Only the first enqueue starts the coroutine; later calls just add to the queue it is
            // draining.
            dropOffUpdateCoroutine = StartCoroutine(DropOffUpdate());
        }
    }

    private IEnumerator DropOffUpdate()
    {
        WaitForSeconds showTime = new WaitForSeconds(6f);
        WaitForSeconds delay = new WaitForSeconds(1f);

        while (dropOffQueue.Count > 0)
        {
            TaxiJobDropoffNPCData npcData = dropOffQueue.Dequeue();

            // Slots are picked at random without reuse. Example: for two passengers, random index
            // 1 picks slot 1 and leaves {0, 2}, then index 1 picks slot 2, so each passenger gets
            // a different NPC.
            List<int> availableNpcs = new List<int>() { 0, 1, 2 };

            List<CharacterCustomize> npcs = new List<CharacterCustomize>();

            for (int i = 0; i < npcData.npcClothes.Length; i++)
            {
                int index = UnityEngine.Random.Range(0, availableNpcs.Count);
                int npcIndex = availableNpcs[index];

                CharacterCustomize characterCustomize = npcControllers[npcIndex].GetComponent<CharacterCustomize>();
                if (characterCustomize)
                {
                    characterCustomize.SetClothesData(npcData.npcClothes[i]);
                    npcs.Add(characterCustomize);
                }

                availableNpcs.RemoveAt(index);
            }

            availableNpcs.Clear();
            availableNpcs = null;

            ServerReappearNPCs(npcs);
            // The drop-off sound starts on all peers as the NPCs reappear and stops as they
            // vanish.
            networkObject.SendRPC(RPC_CLIENT_DROPOFF_EVENT, RPCRecievers.All, true);

            yield return showTime;

            ServerVanishNPCs(npcs);
            networkObject.SendRPC(RPC_CLIENT_DROPOFF_EVENT, RPCRecievers.All, false);
            yield return delay;
        }

        // Cleared when the queue drains so that the next enqueue starts a new coroutine.
        dropOffUpdateCoroutine = null;
    }


    private void ServerVanishNPCs(List<CharacterCustomize> npcs)
    {
        for (int i = 0; i < npcs.Count; i++)
        {
            if (npcs[i] && npcs[i].GetComponent<CharacterCustomize>())
            {
                VanishComponent.Vanish(npcs[i].gameObject);
            }
        }
    }

    private void ServerReappearNPCs(List<CharacterCustomize> npcs)
    {
        for (int i = 0; i < npcs.Count; i++)
        {
            if (npcs[i] && npcs[i].GetComponent<CharacterCustomize>())
            {
                VanishComponent.Reappear(npcs[i].gameObject);
            }
        }
    }

    private void ClientDropOffEvent(HawkNetReader reader, HawkRPCInfo info)
    {
        // The value is true when the NPCs reappear and false when they vanish.
        bool bPlay = reader.ReadBoolean();
        if (eventEmitter)
        {
            if (bPlay)
            {
                eventEmitter.Play();
            }
            else
            {
                eventEmitter.Stop();
            }
        }
    }

    private void ClientSetObjectiveVisible(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server sent this RPC, so it does not act on it.
        if (networkObject.IsServer())
        {
            return;
        }

        // Read order matches the send in SetObjectiveZoneVisible: the network ID first, then the
        // visibility flag.
        uint netID = reader.ReadUInt32();

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(netID);
        if (playerController && playerController.IsLocal())
        {
            bool bVisible = reader.ReadBoolean();
            SetObjectiveZoneVisible(playerController, bVisible);
        }
    }
}
