/*
 * Opens a trophy case when the key object enters its trigger, and releases a gold club from an
 * animation event. OnKeyTriggerEnter matches the entering DynamicObject to keyPrefab by asset ID,
 * opens the case and destroys the key. OpenDoor sets the open trigger locally and through a
 * buffered RPC. The open animation's events then play the sound, hide fakeGoldClub on each peer
 * and, on the server, spawn the real gold club.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class GolfTrophyCaseGoldClub : HawkNetworkBehaviour
{
    [SerializeField] private string openAnimationTrigger = "tOpen";
    
    [SerializeField] 
    private Animator animator = null;

    [SerializeField] 
    private DynamicObject keyPrefab = null;
    
    [SerializeField] 
    private DynamicObject goldClubPrefab = null;
    
    [SerializeField] 
    private Transform goldClubSpawnPoint = null;
    
    [SerializeField] 
    private ColliderTriggerEvent keyTrigger = null;
    
    
    [SerializeField] 
    private GameObject fakeGoldClub = null;
    
    [SerializeField, EventRef]
    private string openSound;

    private bool bOpened;
    private bool bSpawnedGoldClub;
    
    private byte RPC_CLIENT_OPEN;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_OPEN = networkObject.RegisterRPC(ClientOpen);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (keyTrigger)
        {
            keyTrigger.onTriggerEnter.AddListener(OnKeyTriggerEnter);
        }
    }
    
    private void OnKeyTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (bOpened)
            return;

        DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
        
        // Matching by asset ID accepts any spawned copy of the key prefab, not just one particular
        // instance.
        if (dynamicObject && keyPrefab && dynamicObject.GetAssetId() == keyPrefab.GetAssetId())
        {
            OpenDoor();
            
            dynamicObject.DestroyGameObject();
        }
    }
    
    private void AnimationEvent_StartOpen()
    {
        if (!string.IsNullOrEmpty(openSound))
            RuntimeManager.PlayOneShot(openSound, transform.position);
    }

    private void AnimationEvent_SpawnKey()
    {
        // Guards against the event firing more than once, so the fake club is hidden and the real
        // one spawned at most once per object.
        if (bSpawnedGoldClub)
            return;
        
        if (fakeGoldClub)
        {
            fakeGoldClub.gameObject.SetActive(false);
        }
        
        bSpawnedGoldClub = true;
        
        //If we're server then spawn gold club
        if (networkObject != null && networkObject.IsServer())
        {
            if (goldClubPrefab && goldClubSpawnPoint)
            {
                NetworkPrefab.SpawnNetworkPrefab(goldClubPrefab.gameObject, null, goldClubSpawnPoint.position,
                    goldClubSpawnPoint.rotation);
            }
        }
    }
    
    private void OpenDoor()
    {
        if (bOpened)
            return;

        bOpened = true;
        
        networkObject.SendRPC(RPC_CLIENT_OPEN, true, RPCRecievers.AllBuffered);
        OpenDoor_Internal();
    }

    private void OpenDoor_Internal()
    {
        if (!animator)
            return;
        
        animator.SetTrigger(openAnimationTrigger);
    }
    
    private void ClientOpen(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already ran OpenDoor_Internal inside OpenDoor, so it skips the buffered call
        // to avoid setting the trigger twice.
        if (networkObject.IsServer())
            return;
        OpenDoor_Internal();
    }
}
