/*
 * Seats an NPC in a vehicle seat, keeps it there, and keeps every peer agreeing on which seat it
 * is. On the server, AttachToVehicleSeat stores the vehicle, enter/exit interactor and seat, then
 * sends other peers an RPC with the vehicle network ID, the interactor object's name and the seat
 * index. A client whose network start comes later asks the server in NetworkStart, and the server
 * answers only that sender with the same data. The client resolves the vehicle by ID and the
 * interactor by name, then calls AttachToVehicleSeat locally. LateUpdate snaps the NPC onto its
 * seat every frame, and a static helper swaps a seated NPC for a spawned dynamic body.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerNPCController))]
public class PlayerNPCVehicle : MonoBehaviour
{
    /// <summary>
    /// RPC ids that are only valid after RegisterCustomRPCs has run.
    /// </summary>
    private byte RPC_CLIENT_ATTACH_NPC_VEHICLE;
    private byte RPC_SERVER_REQUEST_ATTACH_NPC_VEHICLE;

    /// <summary>
    /// Point on the NPC that is placed exactly on the seat.
    /// </summary>
    [SerializeField] private Transform bottomSitdownTransform;
    private PlayerNPCController playerNPCController;
    private HawkNetworkObject networkObject;

    private PlayerVehicle npcVehicle;
    private PlayerSeat npcSeat;
    private ActionEnterExitInteract actionEnterExitInteract;

    private void Awake()
    {
        playerNPCController = GetComponent<PlayerNPCController>();

        playerNPCController.networkStart.AddCallback(NetworkStart);
        // Registration through the controller must happen before any SendRPC uses these ids.
        playerNPCController.registerRPCs.AddCallback(RegisterCustomRPCs);
    }

    private void RegisterCustomRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_ATTACH_NPC_VEHICLE = networkObject.RegisterRPC(ClientAttachNPCVehicle);
        RPC_SERVER_REQUEST_ATTACH_NPC_VEHICLE = networkObject.RegisterRPC(ServerRequestAttachNPCVehicle);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;

        // Only clients actually send this request; on the server it returns at once.
        ClientRequestAttachNPCVehicle();
    }

    private void LateUpdate()
    {
        // Runs after the frame's Update calls, so seat placement wins over other moves made
        // earlier in the frame. Nothing happens while npcSeat is null.
        PlaceOnSeat(npcSeat);
    }

    public void PlaceOnSeat(PlayerSeat seat)
    {
        if (bottomSitdownTransform && seat)
        {
            // Offset from the sit point to the pivot, so the sit point lands on the seat. Example:
            // pivot y 1, sit point y 0.2, so diff is 0.8; with the seat at y 3 the pivot goes to
            // 3.8.
            Vector3 diff = transform.position - bottomSitdownTransform.position;

            transform.position = seat.transform.position + diff;
            transform.rotation = seat.transform.rotation;
        }
    }

    public void AttachToVehicleSeat(PlayerVehicle playerVehicle, ActionEnterExitInteract actionEnterExitInteract, int seatIndex)
    {
        if (!playerVehicle || !actionEnterExitInteract)
            return;

        // The index must exist on the interactor, and it is later sent as a single byte.
        if (seatIndex < 0 || seatIndex >= actionEnterExitInteract.GetSeatCount())
            return;

        if (!playerNPCController)
            return;

        // The NPC moves onto the vehicle's layer.
        gameObject.layer = playerVehicle.gameObject.layer;

        networkObject = playerNPCController.networkObject;

        if(networkObject == null)
        {
            Debug.LogError("NetworkObject is null!!", gameObject);
            return;
        }

        this.actionEnterExitInteract = actionEnterExitInteract;
        npcVehicle = playerVehicle;

        npcSeat = this.actionEnterExitInteract.GetSeat(seatIndex);

        // Only the server broadcasts. A client reaching here through the RPC handler just attaches
        // locally.
        if (networkObject.IsServer())
        {
            uint vehicleNetworkID = playerVehicle.networkObject.GetNetworkID();
            // The interactor is identified by its GameObject name. Clients resolve it as either
            // the vehicle root or a Transform.Find path under it.
            string enterExitName = this.actionEnterExitInteract.gameObject.name;

            networkObject.SendRPC(RPC_CLIENT_ATTACH_NPC_VEHICLE, HawkNetworking.RPCRecievers.Others, vehicleNetworkID, enterExitName, (byte)seatIndex);
        }
    }

    /// <summary>
    /// Spawns the dynamic body only when content is loaded and the prefab, the vehicle component,
    /// the customization, the active seat and its exit transform all exist. For any non-null npc,
    /// its network object is destroyed either way.
    /// </summary>
    public static void ReplaceWithSpawnedDynamicNPC(PlayerNPCController npc)
    {
        if(npc)
        {
            PersistentContentManager contentMgr = PersistentContentManager.Instance;

            if(contentMgr && contentMgr.IsLoaded())
            {
                DynamicObject dynamicPrefab = contentMgr.GetNPCDynamicVehiclePrefab();

                if(dynamicPrefab)
                {
                    PlayerNPCVehicle playerNPCVehicle = npc.GetComponent<PlayerNPCVehicle>();

                    if(playerNPCVehicle)
                    {
                        CharacterCustomize characterCustomize = playerNPCVehicle.GetComponent<CharacterCustomize>();

                        if(characterCustomize)
                        {
                            PlayerSeat playerSeat = playerNPCVehicle.GetActiveSeat();

                            if(playerSeat)
                            {
                                Transform exitTransform = playerSeat.GetSeatExitTransform();

                                if(exitTransform)
                                {
                                    PlayerClothesData clothesData = characterCustomize.GetClothesData();

                                    // The spawned body appears at the seat exit, gets a spin
                                    // impulse, is dressed in the NPC's clothes, and vanishes and
                                    // is destroyed after 5 seconds.
                                    NetworkPrefab.SpawnNetworkPrefab(dynamicPrefab.gameObject, delegate (HawkNetworkBehaviour dynamicNPC)
                                                                                               {
                                                                                                   if (dynamicNPC)
                                                                                                   {
                                                                                                       Rigidbody dynamicNPCRigidbody = dynamicNPC.GetComponent<Rigidbody>();

                                                                                                       if(dynamicNPCRigidbody)
                                                                                                       {
                                                                                                           dynamicNPCRigidbody.AddTorque(Vector3.one * 10.0f, ForceMode.Impulse);
                                                                                                       }

                                                                                                       CharacterCustomize dynamicNPCCustomize = dynamicNPC.GetComponent<CharacterCustomize>();

                                                                                                       if(dynamicNPCCustomize)
                                                                                                       {
                                                                                                           dynamicNPCCustomize.SetClothesData(clothesData);
                                                                                                       }

                                                                                                       VanishComponent.VanishAndDestroy(dynamicNPC.gameObject, 5.0f);
                                                                                                   }
                                                                                               }, exitTransform.position, exitTransform.rotation);
                                }
                            }
                        }
                    }
                }
            }

            npc.networkObject.Destroy();
        }
    }

    private void ClientRequestAttachNPCVehicle()
    {
        // The server already holds the seat state, so only clients ask.
        if (networkObject == null || networkObject.IsServer())
            return;

        networkObject.SendRPC(RPC_SERVER_REQUEST_ATTACH_NPC_VEHICLE, HawkNetworking.RPCRecievers.Server);
    }

    private void ClientAttachNPCVehicle(HawkNetReader reader, HawkRPCInfo info)
    {
        uint vehicleNetworkID = reader.ReadUInt32();
        string enterExitName = reader.ReadString();
        byte seatIndex = reader.ReadByte();

        // The vehicle may not exist yet on this client, so this waits until its network object is
        // available before resolving anything.
        NetworkCoroutine.Instance.StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerVehicle>(vehicleNetworkID, delegate (PlayerVehicle playerVehicle)
        {
            GameObject exitObject = null;

            if (playerVehicle)
            {
                if(playerVehicle.gameObject.name == enterExitName)
                {
                    exitObject = playerVehicle.gameObject;
                }
                else
                {
                    // Transform.Find looks for a direct child by name or follows a slash path.
                    Transform exitTransform = playerVehicle.transform.Find(enterExitName);

                    if (exitTransform)
                    {
                        exitObject = exitTransform.gameObject;
                    }
                }

                if (exitObject)
                {
                    ActionEnterExitInteract actionEnterExit = exitObject.GetComponent<ActionEnterExitInteract>();

                    if (actionEnterExit)
                    {
                        AttachToVehicleSeat(playerVehicle, actionEnterExit, seatIndex);
                    }
                }
            }
        }));
    }

    private void ServerRequestAttachNPCVehicle(HawkNetReader reader, HawkRPCInfo info)
    {
        // Replies only when this NPC is seated; otherwise the requesting client gets no answer.
        if(npcSeat && npcVehicle && actionEnterExitInteract)
        {
            int seatIndex = actionEnterExitInteract.GetSeatIndex(npcSeat);
            uint vehicleNetworkID = npcVehicle.networkObject.GetNetworkID();
            string enterExitName = actionEnterExitInteract.gameObject.name;

            // Sent back to the requesting peer only.
            networkObject.SendRPC(RPC_CLIENT_ATTACH_NPC_VEHICLE, info.sender, vehicleNetworkID, enterExitName, (byte)seatIndex);
        }
    }

    public PlayerNPCController GetPlayerNPCController()
    {
        return playerNPCController;
    }

    public PlayerSeat GetActiveSeat()
    {
        return npcSeat;
    }
}
