/*
 * Moves a golf ball that enters this tunnel to a randomly chosen exit point and plays tunnel
 * sounds on every peer. The server picks the point, sets only the ball's transform position,
 * leaving its velocity as it was, and sends the point's index. Each peer then plays the in sound
 * here and the out sound at that point.
 */
using FMODUnity;
using UnityEngine;
using HawkNetworking;


/// <summary>
/// 
/// Teleports the golfball to a random teleporter
/// 
/// Also contains logic for fmod effects
/// 
/// 
/// </summary>
public class CrazyGolfTeleporter : HawkNetworkSubBehaviour
{
    [SerializeField]
    private Transform[] randomPoints;
    
    [SerializeField, EventRef]
    private string inSound = "event:/Objects/Golf/Objects_Golf_BallTunnel_In";

    [SerializeField, EventRef]
    private string outSound = "event:/Objects/Golf/Objects_Golf_BallTunnel_Out";

    private byte RPC_CLIENT_POP_IN_OUT;
    
    private GolfBall lastBall;
    private float time;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_POP_IN_OUT = networkObject.RegisterRPC(ClientPopInOut);
    }

    /// <summary>
    /// Runs only on the server when it gets the trigger. Only the point index is sent, so clients can play
    /// the exit sound at the right tunnel.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        GolfBall golfBall = other.GetComponentElseParent<GolfBall>();

        if (!golfBall)
            return;
        
        // Ignores the same ball if it triggers again within 0.1 seconds of the last accepted
        // entry.
        if (golfBall == lastBall && Time.time - time < 0.1f)
            return;
        
        GrabStat grabStat = golfBall.GetComponent<GrabStat>();

        if (grabStat)
        {
            grabStat.ForceUngrabAll();
        }
        
        // The debounce time and ball are recorded before the point checks, so an entry that finds
        // no usable point still starts the 0.1 second window.
        time = Time.time;
        lastBall = golfBall;
        
        if (randomPoints.Length == 0)
            return;
        
        int index = Random.Range(0, randomPoints.Length);

        Transform point = randomPoints[index];

        if (!point)
            return;

        golfBall.transform.position = point.position;
        
        networkObject.SendRPC(RPC_CLIENT_POP_IN_OUT,RPCRecievers.All, (byte)index);
    }

    private void ClientPopInOut(HawkNetReader reader, HawkRPCInfo info)
    {
        byte index = reader.ReadByte();
        
        
        if (!string.IsNullOrEmpty(inSound))
            RuntimeManager.PlayOneShot(inSound, transform.position);
        
        
        // An index outside this peer's randomPoints skips only the out sound; the in sound above
        // has already played.
        if (index < 0 || index >= randomPoints.Length)
            return;

        Transform point = randomPoints[index];

        if (!point)
            return;
        
        if (!string.IsNullOrEmpty(outSound))
            RuntimeManager.PlayOneShot(outSound, point.position);

    }
}
