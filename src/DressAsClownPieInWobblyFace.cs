/*
 * Tracks a clown pie landing on a target and completes a mission variable for local players in the
 * room. The trigger handler recognises the pie by its addressable asset GUID. It then destroys the
 * pie, broadcasts a hit RPC, puts the pie hat on the character and requests applause. The
 * host-only RPC sets bPieHit and plays particles and dialog on each peer. MissionCheck needs both
 * the hit flag and a local player inside the room trigger, so it runs from both events, and
 * whichever comes second applies the variable.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class DressAsClownPieInWobblyFace : HawkNetworkSubBehaviour
{
    #region Fields

    // NetworkBehaviour
    private byte RPC_CLIENT_PIE_HIT;

    // Serialized Fields
    [SerializeField] private ColliderTriggerEvent colliderTriggerEvent;
    [SerializeField] private AssetReference piePrefab;
    [SerializeField] private WobblyPlayerCharacterTrigger roomCharacterTrigger;
    [SerializeField] private MissionCommonVarSetter varSetter;
    [SerializeField] private CharacterCustomize wobblyToChange;
    [SerializeField] private ClothingHat pieHatPrefab;
    [SerializeField] private BaseParticleInstance pieParticleInstance;
    [SerializeField] private SoundRoom soundRoom;
    [SerializeField] private PlayerNPCDialog wobblyNPCDialog;
    [SerializeField] private NPCDialogScriptableObject smashedWithPieDialog;
    [SerializeField] private DressAsClownKidsRandomTalking kidsRandomTalking;

    // Variables
    private bool bPieHit = false;

    #endregion Fields

    #region NetworkBehaviour Methods

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PIE_HIT = networkObject.RegisterRPC(ClientPieHit);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Add listener to the collider trigger event
        colliderTriggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);

        // Add listeners to the room character trigger events
        roomCharacterTrigger.onLocalPlayerEnter += OnLocalPlayerEntered;
    }

    #endregion NetworkBehaviour Methods

    #region Mission Methods
    private void OnLocalPlayerEntered(PlayerCharacter playerCharacter)
    {
        MissionCheck();
    }
    #endregion Mission Methods

    #region Collider Trigger Methods

    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (bPieHit)
            return; // Pie has already been hit

        // Check if the collider is a pie prefab
        HawkNetworkBehaviour hawkNetworkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        // Colliders on child objects resolve to the parent behaviour. Anything without a
        // HawkNetworkBehaviour, or with a different asset GUID, is ignored.
        if (hawkNetworkBehaviour && hawkNetworkBehaviour.GetAssetIdRaw() == piePrefab.AssetGUID)
        {
            // Destroy the pie prefab
            hawkNetworkBehaviour.networkObject.Destroy();

            // Notify clients that the pie has been hit
            networkObject.SendRPC(RPC_CLIENT_PIE_HIT, true, RPCRecievers.ClientsIncludingLocal);

            if (wobblyToChange)
            {
                wobblyToChange.SetClothingPiece(ClothingSelectionType.Hat, pieHatPrefab);
            }

            if (kidsRandomTalking)
            {
                // ServerPlayApplause returns without sending on a peer that is not the server.
                kidsRandomTalking.ServerPlayApplause();
            }
        }
    }

    #endregion Collider Trigger Methods

    #region RPC Methods

    private void ClientPieHit(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
            return; // Only the host can notify us of this event

        // Setting the flag before MissionCheck below lets that check pass, and it also blocks
        // further hits in OnColliderTriggerEnter.
        bPieHit = true;

        pieParticleInstance.PopPlayPush(soundRoom);

        if (wobblyNPCDialog)
        {
            wobblyNPCDialog.PlayDialog(smashedWithPieDialog, NPCDialogType.Interrupt);
        }

        MissionCheck();
    }

    private void MissionCheck()
    {
        // Example: the hit arrives while no local player is in the room, so nothing happens. When
        // one later enters, OnLocalPlayerEntered calls this again and the variable is applied,
        // provided the mission is active.
        if (bPieHit && roomCharacterTrigger && roomCharacterTrigger.ContainsLocalPlayers())
        {
            if (varSetter.IsMissionActive())
            {
                varSetter.Apply(true);
            }
        }
    }

    #endregion RPC Methods
}
