/*
 * Runs the server-side reaction to a bomb dropping into a trigger. The bomb's network object is
 * destroyed. If the linked cave wall can advance, a coroutine broadcasts a hit sound, waits, and
 * then broadcasts cave-shake particles, sound and camera shake. It then steps the wall to its next
 * stage and waits for the longest particle to finish. The stored coroutine handle acts as the
 * lock: while it is set, further bombs are still removed but start nothing.
 */
using UnityEngine;

public class PuzzleZiplineBombHole : HawkNetworking.HawkNetworkBehaviour
{
    [UnityEngine.SerializeField]
    private ColliderTriggerEvent bombTriggerEvent;

    [UnityEngine.SerializeField]
    private BaseParticle[] caveParticles;

    [UnityEngine.SerializeField]
    private CameraShakeSettings shakeSettings;

    [UnityEngine.SerializeField]
    private float playerCameraShakeRadius = 10f;

    [UnityEngine.SerializeField]
    private Transform playerCameraShakeTransform;

    [UnityEngine.SerializeField]
    [FMODUnity.EventRef]
    private string bombHitsTargetSound = "event:/Objects/Caves/Objects_Cave_ZiplineCave_BombHitsTarget";

    [UnityEngine.SerializeField]
    [FMODUnity.EventRef]
    private string caveShakeSound = "event:/Objects/Caves/Objects_Cave_ZiplineCave_CaveShaking";

    [UnityEngine.SerializeField]
    private float caveShakeParticleDelay = 2.4f;

    [UnityEngine.SerializeField]
    private SoundRoomData soundRoomData;

    [UnityEngine.SerializeField]
    private Transform caveShakeSoundTransform;

    private byte RPC_CLIENT_PLAY_BOMB_TRIGGER_SOUND;

    private byte RPC_CLIENT_PLAY_CAVE_PARTICLES;

    [UnityEngine.SerializeField]
    private PuzzleZiplineCaveWall caveWall;

    /// <summary>
    /// Set while a shake sequence runs. OnBombEntered refuses to start another until
    /// ShakingCoroutine clears it at the very end.
    /// </summary>
    private UnityEngine.Coroutine shakeCoroutine;

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_CAVE_PARTICLES = networkObject.RegisterRPC(ClientPlayCaveParticles);
        RPC_CLIENT_PLAY_BOMB_TRIGGER_SOUND = networkObject.RegisterRPC(ClientPlayBombTriggerSound);
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // do this on the server only
        if (networkObject.IsServer() && bombTriggerEvent)
        {
            // Only the server listens, so clients never destroy bombs or start the sequence; they
            // only react to the two RPCs.
            bombTriggerEvent.onTriggerEnter.AddListener(OnBombTriggerEnter);
        }
    }

    private void OnBombTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Inactive bombs are skipped, and consumed bombs are deactivated below, so this check lets
        // each bomb through at most once.
        Bomb bomb = collider.GetComponentElseParent<Bomb>();

        if (bomb && bomb.gameObject.activeInHierarchy)
        {
            HawkNetworking.HawkNetworkBehaviour netBehaviour = bomb.GetComponent<HawkNetworking.HawkNetworkBehaviour>();

            if (netBehaviour && netBehaviour.networkObject != null)
            {
                // The bomb is removed over the network and also hidden locally at once. This
                // happens even when the sequence is locked, so every bomb that enters is used up.
                netBehaviour.networkObject.Destroy();
                netBehaviour.gameObject.SetActive(false);

                OnBombEntered();
            }
        }
    }

    private void OnBombEntered()
    {
        // Only the server runs the sequence, and only when no earlier sequence is still holding
        // shakeCoroutine.
        if (networkObject == null || !networkObject.IsServer() || shakeCoroutine != null)
        {
            return;
        }

        // Once the wall has no further stage, no sequence starts, and later bombs are only
        // destroyed.
        if (caveWall && caveWall.IsNextWallAvaliable())
        {
            shakeCoroutine = StartCoroutine(ShakingCoroutine());
        }
    }

    private System.Collections.IEnumerator ShakingCoroutine()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            yield break;
        }

        // play bomb sfx
        networkObject.SendRPC(RPC_CLIENT_PLAY_BOMB_TRIGGER_SOUND, HawkNetworking.RPCRecievers.All);

        // delay for a bit for particle effect to end
        yield return new WaitForSeconds(caveShakeParticleDelay);

        // play cave shake particles
        networkObject.SendRPC(RPC_CLIENT_PLAY_CAVE_PARTICLES, HawkNetworking.RPCRecievers.All);

        // next wall in cave
        if (caveWall)
        {
            // The wall advances on the server after the particles RPC has been sent;
            // ServerNextWall itself replicates the new stage.
            caveWall.ServerNextWall();
        }

        // find longest particle duration
        float longestDuration = 0;

        // The wait after the wall change equals the longest duration among caveParticles. For
        // example, durations 1.5 and 3.0 give a 3.0 s wait, and an empty array gives 0.
        for (int i = 0; i < caveParticles.Length; ++i)
        {
            float duration = caveParticles[i].GetLongestDuration();

            if (duration > longestDuration)
            {
                longestDuration = duration;
            }
        }

        // wait until particles finish
        yield return new WaitForSeconds(longestDuration);

        // Clearing the handle reopens OnBombEntered for the next bomb, and only after the full
        // wait.
        shakeCoroutine = null;
    }

    /// <summary>
    /// Runs on every receiver, the server included, since the RPC targets All. It plays every
    /// assigned cave particle and the shaking sound, then shakes the cameras of nearby players.
    /// </summary>
    private void ClientPlayCaveParticles(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (caveParticles != null)
        {
            for (int i = 0; i < caveParticles.Length; ++i)
            {
                if (caveParticles[i])
                {
                    caveParticles[i].Play();
                }
            }
        }

        // play cave shake sound
        if (!string.IsNullOrEmpty(caveShakeSound) && caveShakeSoundTransform)
        {
            WobblySoundRoomManager.PlayOneShot(soundRoomData, caveShakeSound, caveShakeSoundTransform.position);
        }

        // shake the camera of all players around
        if (playerCameraShakeTransform)
        {
            // Each receiver looks up players within playerCameraShakeRadius of the shake point and
            // shakes every non-null one with shakeSettings.
            var players = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(playerCameraShakeTransform.position, playerCameraShakeRadius, true);

            for (int i = 0; i < players.Count; ++i)
            {
                if (players[i])
                {
                    players[i].ShakeCamera(shakeSettings);
                }
            }
        }
    }

    private void ClientPlayBombTriggerSound(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // play bomb sound
        if (!string.IsNullOrEmpty(bombHitsTargetSound) && bombTriggerEvent)
        {
            // The hit sound plays at the trigger's own position, so it is skipped when
            // bombTriggerEvent is unset or the event path is empty.
            WobblySoundRoomManager.PlayOneShot(soundRoomData, bombHitsTargetSound, bombTriggerEvent.transform.position);
        }
    }

    private void OnDrawGizmosSelected()
    {
        if (playerCameraShakeTransform)
        {
            Gizmos.color = Color.red;

            Gizmos.DrawWireSphere(playerCameraShakeTransform.position, playerCameraShakeRadius);
        }
    }
}
