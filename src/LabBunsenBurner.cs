/*
 * Cycles a burner on and off on the server and kills any player in its death zone while it is on.
 * After a one-time delay, the server coroutine broadcasts on, checks the trigger's overlapping
 * players every frame for interval seconds, then broadcasts off and waits interval seconds. With
 * interval 5 the flame burns 5 s out of every 10 s. Clients only react to the two RPCs, toggling
 * the particle and playing a death sound at the victim's feet.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class LabBunsenBurner : HawkNetworkBehaviour
{
    /// <summary>
    /// PARAMS:
    /// 1) bool bOn
    /// </summary>
    byte RPC_CLIENT_SET_ON;

    /// <summary>
    /// PARAMS:
    /// 1) Vector3 position
    /// </summary>
    byte RPC_CLIENT_PLAYER_DEATH_SOUND;

    /// <summary>
    /// Used for both the on phase and the off phase.
    /// </summary>
    [SerializeField]
    private float interval = 5;
    [SerializeField, FMODUnity.EventRef]
    private string playerDeathSound = "event:/Objects/MountainBase/ScienceLab/Objects_ScienceLab_BunsenBurner_Death";
    [SerializeField]
    private BaseParticle particle;
    [SerializeField]
    private WobblyPlayerCharacterTrigger deathZoneTrigger;

    /// <summary>
    /// One-time wait before the first on phase.
    /// </summary>
    [SerializeField]
    private float delay;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if (networkObject.IsServer())
        {
            // Only the server runs the cycle and the kills; clients follow through RPCs.
            StartCoroutine(System());
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
        RPC_CLIENT_PLAYER_DEATH_SOUND = networkObject.RegisterRPC(ClientPlayerDeathSound);
    }

    private IEnumerator System()
    {
        // Built once and reused for every off phase.
        WaitForSeconds wait = new WaitForSeconds(interval);

        yield return new WaitForSeconds(delay);

        while (true)
        {
            networkObject.SendRPC(RPC_CLIENT_SET_ON, RPCRecievers.All, true);

            float timer = Time.time;
            while (Time.time - timer < interval)
            {
                yield return null;

                List<PlayerCharacter> overlappingPlayers = deathZoneTrigger.GetOverlappingPlayers();
                for (int i = 0; i < overlappingPlayers.Count; i++)
                {
                    PlayerCharacter playerCharacter = overlappingPlayers[i];
                    // Skipping dead players stops repeat kills and repeat sounds for a body still
                    // inside the zone.
                    if (playerCharacter && !playerCharacter.IsDead())
                    {
                        if (playerCharacter.GetPlayerCharacterCustomize())
                        {
                            // VelocityChange ignores mass, so every launched body gets 200 units
                            // of upward velocity along the burner's up axis; this happens only
                            // when GetPlayerCharacterCustomize returns a value.
                            playerCharacter.GetPlayerCharacterMovement().AddForceToBody(transform.up * 200, ForceMode.VelocityChange);
                        }

                        networkObject.SendRPC(RPC_CLIENT_PLAYER_DEATH_SOUND, RPCRecievers.All, playerCharacter.GetCenterFeetPosition());
                        playerCharacter.Kill(2f);
                    }
                }
            }

            networkObject.SendRPC(RPC_CLIENT_SET_ON, RPCRecievers.All, false);
            yield return wait;
        }
    }

    private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bOn = reader.ReadBoolean();
        if (particle)
        {
            if (bOn)
            {
                particle.Play();
            }
            else
            {
                particle.Stop();
            }
        }
    }

    private void ClientPlayerDeathSound(HawkNetReader reader, HawkRPCInfo info)
    {
        Vector3 position = reader.ReadVector3();
        FMODUnity.RuntimeManager.PlayOneShot(playerDeathSound, position);
    }
}
