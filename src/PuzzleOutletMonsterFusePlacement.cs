/*
 * Detects the expected fuse object entering a trigger, destroys it and shows a static copy snapped
 * into this slot. The server sets the placed state and broadcasts it, and clients apply the same
 * state from the RPC. The fuse system reads IsFusePlaced, which stays true while the static copy
 * exists, and calls PlayWrongParticle to flag an empty slot.
 */
using HawkNetworking;
using UnityEngine;

public class PuzzleOutletMonsterFusePlacement : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_SET_PLACE_FUSE;

    [SerializeField] private ColliderTriggerEvent triggerEvent;
    [SerializeField] private HawkNetworkBehaviour lookingForPrefab;

    [SerializeField] private GameObject lookingForPrefabStatic;
    [SerializeField] private BaseParticle wrongParticle;
    
    [SerializeField, FMODUnity.EventRef] private string onPlacedSound;
    
    /// <summary>
    /// After the first matching entry, this slot's trigger ignores every later object.
    /// </summary>
    private bool bHasPlacedFirst = false;

    private GameObject placedGameObject;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_SET_PLACE_FUSE = networkObject.RegisterRPC(ClientSetPlaceFuse);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
       
        if (triggerEvent && lookingForPrefab)
        {
            triggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);
        }
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (bHasPlacedFirst)
        {
            return;
        }
        
        HawkNetworkBehaviour networkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();

        // Matches on the prefab's asset id, so any spawned instance of the expected fuse counts.
        if (networkBehaviour && networkBehaviour.GetAssetId() == lookingForPrefab.GetAssetId() && networkBehaviour.networkObject != null)
        {
            networkBehaviour.networkObject.Destroy();
            
            ServerSetPlaced(true);
            bHasPlacedFirst = true;
        }
    }

    public void PlayWrongParticle()
    {
        if (wrongParticle)
        {
            wrongParticle.Play();
        }
    }

    private void ServerSetPlaced(bool bIsPlaced)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        
        networkObject.SendRPC(RPC_CLIENT_SET_PLACE_FUSE, true, RPCRecievers.Everyone, bIsPlaced);
        
        SetPlaced_Internal(bIsPlaced);
    }

    private void SetPlaced_Internal(bool bIsPlaced)
    {
        if (bIsPlaced)
        {
            // Checking for an existing copy keeps a repeated placed state from spawning a second
            // copy or replaying the sound.
            if (!placedGameObject)
            {
                // Parenting to the slot and zeroing the local position and rotation snaps the copy
                // into place.
                placedGameObject = Instantiate(lookingForPrefabStatic, transform);
                placedGameObject.transform.localPosition = Vector3.zero;
                placedGameObject.transform.localRotation = Quaternion.identity;
                
                if (!string.IsNullOrEmpty(onPlacedSound))
                {
                    FMODUnity.RuntimeManager.PlayOneShot(onPlacedSound, transform.position);
                }
            }
        }
        else
        {
            if (placedGameObject)
            {
                Destroy(placedGameObject);
                placedGameObject = null;
            }
        }
    }

    private void ClientSetPlaceFuse(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        bool bIsPlaced = reader.ReadBoolean();
        
        SetPlaced_Internal(bIsPlaced);
    }

    public bool IsFusePlaced()
    {
        // Uses Unity's object-to-bool conversion, so a destroyed copy counts as not placed.
        return placedGameObject;
    }
}
