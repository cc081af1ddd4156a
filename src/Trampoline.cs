using FMODUnity;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Bounces whatever lands on it back up. The server sets the bounce and every peer plays the
/// bounce sound. A disabled trampoline (e.g. a bed while someone lies in it) does not bounce.
/// </summary>
[DisallowMultipleComponent]
public class Trampoline : HawkNetworkBehaviour
{
    /// <summary>
    /// The parts of one ragdoll land within a few steps; they share one sound.
    /// </summary>
    private const float BounceSoundInterval = 0.2f;

    [SerializeField]
    private float bounceVelocity = 15.0f;

    [SerializeField, EventRef]
    private string bounceSound;

    private byte RPC_CLIENT_PLAY_BOUNCE_SOUND;
    private float bounceSoundTime = float.MinValue;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_BOUNCE_SOUND = networkObject.RegisterRPC(ClientPlayBounceSound);
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Unity sends collision messages to disabled components too.
        if (!enabled || networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        Rigidbody otherRigidbody = collision.rigidbody;
        if (!otherRigidbody || otherRigidbody.isKinematic)
        {
            return;
        }

        // Only what lands on top bounces, not what hits the side from below the surface.
        Vector3 up = transform.up;
        if (Vector3.Dot(otherRigidbody.position - transform.position, up) <= 0.0f)
        {
            return;
        }

        // The velocity along the trampoline's up axis is replaced; sideways motion is kept.
        Vector3 velocity = otherRigidbody.velocity;
        velocity += up * (bounceVelocity - Vector3.Dot(velocity, up));
        otherRigidbody.velocity = velocity;

        if (Time.time - bounceSoundTime >= BounceSoundInterval)
        {
            bounceSoundTime = Time.time;

            PlayBounceSound_Internal();
            networkObject.SendRPC(RPC_CLIENT_PLAY_BOUNCE_SOUND, RPCRecievers.EveryoneElse);
        }
    }

    private void ClientPlayBounceSound(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        PlayBounceSound_Internal();
    }

    protected virtual void PlayBounceSound_Internal()
    {
        if (!string.IsNullOrEmpty(bounceSound))
        {
            RuntimeManager.PlayOneShot(bounceSound, transform.position);
        }
    }
}
