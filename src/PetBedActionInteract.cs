/*
 * Lets a player seat their active pet on a bed or take it back, and keeps the bed's pet list
 * matched between the server and clients. A client sends its player's network ID to the server.
 * The server accepts the request only from that player's owner or the host, then toggles the pet:
 * a pet on the bed is unassigned and set following again, and a following pet is moved to the seat
 * and stops following. Each change is broadcast so clients mirror it in their own lists, and
 * joining clients ask for the current pets at network start. For each camera, other pets on the
 * bed are hidden before culling and shown again after rendering.
 */
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
public class PetBedActionInteract : MonoBehaviour, IActionEnterExitInteract
{
    /// <summary>
    /// RPC ids returned by RegisterRPC. They are filled only when PetBed runs its registerRPCs
    /// callbacks, so sends made before that pass the field's default value.
    /// </summary>
    byte RPC_SERVER_REQUEST_ENTER;
    byte RPC_CLIENT_REQUEST_SUCCEEDED;
    byte RPC_CLIENT_REQUEST_FAILED;
    byte RPC_CLIENT_ASSIGN_PET;
    byte RPC_CLIENT_UNASSIGN_PET;
    byte RPC_SERVER_REQUEST_PETS;

    [SerializeField] private Transform petSeatTransform;

    /// <summary>
    /// Pets currently on this bed, kept on the server and on every client. It can hold destroyed
    /// pets, which is why loops test each entry before use.
    /// </summary>
    private List<Pet> pets = new List<Pet>();

    private PetBed petBed;
    private HawkNetworkObject networkObject;

    /// <summary>
    /// This component has no network object of its own. It takes the network start and RPC
    /// registration from the PetBed on the same GameObject by adding callbacks to that PetBed's
    /// lists.
    /// </summary>
    private void Awake()
    {
        petBed = GetComponent<PetBed>();
        petBed.networkStart.AddCallback(NetworkStart);
        petBed.registerRPCs.AddCallback(RegisterRPCs);
    }

    /// <summary>
    /// Camera hooks are live only while the object is enabled, and PetBed disables the object while
    /// its chunk is unloaded.
    /// </summary>
    private void OnEnable()
    {
        if(GameplayCameraManager.Instance)
        {
            GameplayCameraManager.Instance.onCameraPreCull.AddCallback(OnCameraPreCull);
            GameplayCameraManager.Instance.onCameraPostRender.AddCallback(OnCameraPostRender);
        }
    }

    private void OnDisable()
    {
        if(GameplayCameraManager.InstanceExists)
        {
            GameplayCameraManager.Instance.onCameraPreCull.RemoveCallback(OnCameraPreCull);
            GameplayCameraManager.Instance.onCameraPostRender.RemoveCallback(OnCameraPostRender);
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_SERVER_REQUEST_ENTER = networkObject.RegisterRPC(ServerRequestEnter);
        RPC_CLIENT_REQUEST_SUCCEEDED = networkObject.RegisterRPC(ClientRequestSucceeded);
        RPC_CLIENT_REQUEST_FAILED = networkObject.RegisterRPC(ClientRequestFailed);
        RPC_CLIENT_ASSIGN_PET = networkObject.RegisterRPC(ClientAssignPet);
        RPC_CLIENT_UNASSIGN_PET = networkObject.RegisterRPC(ClientUnassignPet);
        RPC_SERVER_REQUEST_PETS = networkObject.RegisterRPC(ServerRequestPets);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;

        // A peer that is not the server starts with an empty list. The server answers in
        // ServerRequestPets with one assign RPC per pet.
        if (networkObject.IsServer() == false)
        {
            networkObject.SendRPC(RPC_SERVER_REQUEST_PETS, RPCRecievers.Server);
        }
    }

    /// <summary>
    /// Server-side toggle, reached from ServerRequestEnter. If the player's active pet is in this
    /// bed, it is unassigned. Otherwise, if it is following the player and a seat transform is set,
    /// it is assigned. A pet that is neither on the bed nor following is left alone.
    /// </summary>
    private void PetEnterExited(PlayerController playerController)
    {
        if(playerController == false)
        {
            return;
        }

        if(IsPetInBed(playerController))
        {
            PlayerControllerPet playerControllerPet = playerController.GetPlayerControllerPet();
            if (playerControllerPet)
            {
                Pet pet = playerControllerPet.GetActivePet();
                if(pet)
                {
                    UnassignPet(pet);
                }
            }
        }
        else if(IsPetFollowingThem(playerController))
        {
            PlayerControllerPet playerControllerPet = playerController.GetPlayerControllerPet();
            if (playerControllerPet && petSeatTransform)
            {
                Pet pet = playerControllerPet.GetActivePet();
                if (pet)
                {
                    AssignPet(pet);
                }
            }
        }

        // Both branches fall through to here, so the owner's interactor receives
        // OnFailedActionRequest after every handled request, including ones that changed the bed.
        ServerRequestFailed(playerController);
    }

    /// <summary>
    /// Does nothing until network start has stored networkObject. The player is identified to the
    /// server by network ID, and the server checks who sent it.
    /// </summary>
    public void RequestEnter(PlayerController playerController)
    {
        if(networkObject != null)
        {
            networkObject.SendRPC(RPC_SERVER_REQUEST_ENTER, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
        }
    }

    public void RequestExit(PlayerController playerController)
    {

    }

    public void ServerSuccessfullyEntered(PlayerController playerController)
    {

    }

    public void ServerSuccessfullyExited(PlayerController playerController)
    {

    }

    public void ServerFailedRequest(PlayerController playerController)
    {

    }

    /// <summary>
    /// Runs per camera before culling, based on the pet of that camera's player. Example with pets
    /// [A, B, C]: if the player's active pet is B, then A and C are hidden and B is shown. If the
    /// player has no pet here, A is shown and B and C are hidden. If pets[0] is destroyed, no pet
    /// is shown in that case.
    /// </summary>
    private void OnCameraPreCull(GameplayCamera gameplayCamera)
    {
        PlayerController playerController = gameplayCamera.GetPlayerController();
        if (playerController != null)
        {
            PlayerControllerPet playerControllerPet = playerController.GetPlayerControllerPet();
            if (playerControllerPet != null)
            {
                bool onBed = false;

                for (int i = 0; i < pets.Count; i++)
                {
                    Pet pet = pets[i];
                    if (pet != null)
                    {
                        // The flag is overwritten on each live entry, and the break keeps the
                        // first match so a later entry cannot reset it to false.
                        onBed = pet == playerControllerPet.GetActivePet();
                        if (onBed)
                        {
                            break;
                        }
                    }
                }

                if (onBed)
                {
                    for (int i = 0; i < pets.Count; i++)
                    {
                        Pet pet = pets[i];
                        if (pet != null)
                        {
                            PetRenderer petRenderer = pet.GetPetRenderer();
                            if (pet == playerControllerPet.GetActivePet())
                            {
                                petRenderer.SetVisible(true);
                            }
                            else
                            {
                                petRenderer.SetVisible(false);
                            }
                        }
                    }
                }
                else if (pets.Count > 0)
                {
                    Pet pet = pets[0];
                    if (pet != null)
                        pet.GetPetRenderer().SetVisible(true);

                    for (int i = 1; i < pets.Count; i++)
                    {
                        pet = pets[i];
                        if (pet != null)
                            pet.GetPetRenderer().SetVisible(false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Restores every pet to visible after each camera renders, so the next camera's pre-cull
    /// starts from a fully visible set.
    /// </summary>
    private void OnCameraPostRender(GameplayCamera gameplayCamera)
    {
        for (int i = 0; i < pets.Count; i++)
        {
            Pet pet = pets[i];
            if (pet != null)
                pet.GetPetRenderer().SetVisible(true);
        }
    }

    /// <summary>
    /// Destroyed entries are purged first so that Find does not read networkObject from them. If
    /// the destroyed pet was among them, Find returns null and UnassignPet ignores it.
    /// </summary>
    private void OnPetDestroyed(HawkNetworkObject networkObject)
    {
        pets.RemoveAll((x) => x == false);

        Pet pet = pets.Find((x) => x.networkObject == networkObject);
        UnassignPet(pet);
    }

    /// <summary>
    /// Runs on the server and on clients. Every peer records the pet and watches for its
    /// destruction, but only the server moves it, stops it following and broadcasts.
    /// </summary>
    public void AssignPet(Pet pet)
    {
        if(pet)
        {
            pet.networkObject.onDestroy.AddCallback(OnPetDestroyed);

            // List.Add does not check for duplicates. PetEnterExited reaches this point only when
            // the pet is not already in the list.
            pets.Add(pet);

            if(networkObject.IsServer())
            {
                PetMovement petMovement = pet.GetPetMovement();
                if (petMovement)
                {
                    // The snap to the seat and the stop of following happen only when the pet has
                    // a PetMovement. Without one, the pet is listed and broadcast but left where
                    // it is.
                    pet.transform.SetPositionAndRotation(petSeatTransform.position, petSeatTransform.rotation);
                    petMovement.SetPetFollowing(false);
                }

                // ClientAssignPet returns at once on the server, so this broadcast does not add
                // the pet a second time there.
                networkObject.SendRPC(RPC_CLIENT_ASSIGN_PET, RPCRecievers.Clients, pet.networkObject.GetNetworkID());
            }
        }
    }

    /// <summary>
    /// Mirror of AssignPet: every peer drops the pet and its destroy callback, and only the server
    /// restores following and tells clients.
    /// </summary>
    public void UnassignPet(Pet pet)
    {
        if(pet)
        {
            pet.networkObject.onDestroy.RemoveCallback(OnPetDestroyed);

            pets.Remove(pet);

            if (networkObject.IsServer())
            {
                PetMovement petMovement = pet.GetPetMovement();
                if (petMovement)
                {
                    petMovement.SetPetFollowing(true);
                }

                networkObject.SendRPC(RPC_CLIENT_UNASSIGN_PET, RPCRecievers.Clients, pet.networkObject.GetNetworkID());
            }
        }
    }

    public void EvaculateAllPets()
    {
        // Walks backwards because UnassignPet removes from pets. With [A, B], a forward loop would
        // remove A at index 0, shift B to index 0, end at index 1 and leave B on the bed.
        for (int i = pets.Count - 1; i >= 0; i--)
        {
            UnassignPet(pets[i]);
        }
    }

    private void ServerRequestSucceeded(PlayerController playerController)
    {
        if(networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_REQUEST_SUCCEEDED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
    }

    /// <summary>
    /// Replies only to the connection that owns the player, identifying the player by network ID.
    /// </summary>
    private void ServerRequestFailed(PlayerController playerController)
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_REQUEST_FAILED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
    }

    private void ServerRequestPets(HawkNetReader reader, HawkRPCInfo info)
    {
        // The host shares the server's list, so only remote peers get a reply. Each live pet is
        // sent as its own assign RPC to the asking peer only.
        if(networkObject.IsServer() == false || info.sender.IsHost)
        {
            return;
        }

        for (int i = 0; i < pets.Count; i++)
        {
            Pet pet = pets[i];
            if(pet)
            {
                networkObject.SendRPC(RPC_CLIENT_ASSIGN_PET, info.sender, pet.networkObject.GetNetworkID());
            }
        }
    }

    private void ServerRequestEnter(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if(playerController)
        {
            // Only the player's owner or the host may act for that player. Requests from anyone
            // else are dropped without a reply.
            if (playerController.networkObject.GetOwner() == info.sender || info.sender.IsHost)
            {
                PetEnterExited(playerController);
            }
        }
    }

    private void ClientRequestFailed(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if(playerController)
        {
            PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
            if (playerControllerInteractor)
            {
                playerControllerInteractor.OnFailedActionRequest(this);
            }
        }
    }

    private void ClientRequestSucceeded(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (playerController)
        {
            PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
            if (playerControllerInteractor)
            {
                playerControllerInteractor.OnEnteredAction(this);
            }
        }
    }

    /// <summary>
    /// Skipped on the server, which already changed its list before broadcasting. A pet ID that
    /// cannot be resolved here is ignored.
    /// </summary>
    private void ClientUnassignPet(HawkNetReader reader, HawkRPCInfo info)
    {
        if(networkObject.IsServer())
        {
            return;
        }

        Pet pet = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<Pet>(reader.ReadUInt32());
        if (pet)
        {
            UnassignPet(pet);
        }
    }

    private void ClientAssignPet(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        // Unlike the unassign path, this waits for the pet with that ID to become available
        // instead of looking it up once. The callback re-checks this component and the pet,
        // because either may be destroyed while waiting.
        NetworkCoroutine.Instance.StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<Pet>(reader.ReadUInt32(), (pet) =>
        {
            if (this && this.gameObject && pet)
            {
                AssignPet(pet);
            }
        }));
    }

    public virtual int GetOrderID()
    {
        return 0;
    }

    public bool IsPetInBed(Pet pet)
    {
        return pets.Contains(pet);
    }

    /// <summary>
    /// True only when the player has a live active pet and that pet is in this bed's list. A pet on
    /// another bed gives false.
    /// </summary>
    public bool IsPetInBed(PlayerController playerController)
    {
        PlayerControllerPet playerControllerPet = playerController.GetPlayerControllerPet();
        if (playerControllerPet)
        {
            Pet pet = playerControllerPet.GetActivePet();
            if(pet)
            {
                if(pets.Contains(pet))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public bool IsPetFollowingThem(PlayerController playerController)
    {
        PlayerControllerPet playerControllerPet = playerController.GetPlayerControllerPet();
        if (playerControllerPet)
        {
            Pet pet = playerControllerPet.GetActivePet();
            if (pet)
            {
                PetMovement petMovement = pet.GetPetMovement();
                if (petMovement)
                {
                    return petMovement.IsPetFollowing();
                }
            }
        }

        return false;
    }

    public bool HasActivePet(PlayerController playerController)
    {
        PlayerControllerPet playerControllerPet = playerController.GetPlayerControllerPet();
        return playerControllerPet && playerControllerPet.GetActivePet();
    }

    /// <summary>
    /// Following is checked first. A pet that is neither following nor on this bed, for example one
    /// seated on another bed, falls through to the last string.
    /// </summary>
    public string GetInteractString(PlayerController playerController)
    {
        if (HasActivePet(playerController))
        {
            if (IsPetFollowingThem(playerController))
            {
                return "Stop pet following you";
            }
            else if (IsPetInBed(playerController))
            {
                return "Start pet following you";
            }
        }

        return "You don't have a pet following you";
    }

    public bool IsInteractKeyDisplayed(PlayerController playerController)
    {
        // Shown in the same two cases that give the stop or start string in GetInteractString.
        return HasActivePet(playerController) && (IsPetInBed(playerController) || IsPetFollowingThem(playerController));
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    /// <summary>
    /// Always true: whether anything changes is decided on the server in PetEnterExited.
    /// </summary>
    public bool IsAvaliableToEnter(PlayerController playerController)
    {
        return true;
    }

    private void OnDrawGizmos()
    {
        if(petSeatTransform)
        {
            Gizmos.color = Color.blue;
            // A one-unit cube is lifted by half its height, so its bottom face sits at the seat
            // point.
            Gizmos.DrawWireCube(petSeatTransform.transform.position + (Vector3.up * 0.5f), Vector3.one);
        }
    }
}
