/*
 * Swaps this object for a spawned replacement the first time a golf club hits it. Replace spawns
 * dynamicObjectPrefab at the same position and rotation. Once the spawn reports back, it sends the
 * new object's network ID in a buffered RPC, hides this object, plays effects locally and destroys
 * its own network object after one second. Other peers wait until that ID exists before running
 * the same hide-and-effects step.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;


/// <summary>
/// 
/// This is specifically for crushing the golfStatueBall but you could use it for other objects you want to replace when collided with by a golf club
/// 
/// </summary>

public class GolfStatueBall : HawkNetworkBehaviour
{
    [SerializeField] 
    private GameObject dynamicObjectPrefab;

    [SerializeField, EventRef]
    private string replaceSound;

    [SerializeField] 
    private BaseParticle particlePrefab;

    private bool bReplaced;
    private byte RPC_CLIENT_REPLACE;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_REPLACE = networkObject.RegisterRPC(ClientReplace);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (networkObject == null)
            return;
        
        GolfClub golfClub = collision.collider.GetComponentElseParent<GolfClub>();

        if (!golfClub)
            return;

        Replace();
    }

    private void Replace()
    {
        if (bReplaced)
            return;

        // Set before the prefab check, so with no prefab assigned every later hit also does
        // nothing.
        bReplaced = true;
        
        if (dynamicObjectPrefab)
        {
            NetworkPrefab.SpawnNetworkPrefab(dynamicObjectPrefab,networkBehaviour =>
            {
                if (networkBehaviour)
                {
                    uint id = networkBehaviour.networkObject.GetNetworkID();
                    
                    // Buffered, so peers that join later also receive it and hide the statue.
                    networkObject.SendRPC(RPC_CLIENT_REPLACE, RPCRecievers.AllBuffered, id);
                    OnReplace();
                    
                    
                    networkObject.Destroy(1f);
                }

            }, transform.position, transform.rotation);
        }
    }

    private void OnReplace()
    {
        gameObject.SetActive(false);
        
        if (!string.IsNullOrEmpty(replaceSound))
            RuntimeManager.PlayOneShot(replaceSound, transform.position);
        
        if (particlePrefab)
           ParticleManager.Instance.PopPlayPush(particlePrefab, transform.position, transform.rotation, 1f, SoundRoom.None);
    }

    private void ClientReplace(HawkNetReader reader, HawkRPCInfo info)
    {
        uint id = reader.ReadUInt32();

        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(id, o => { OnReplace(); }));
    }
}
