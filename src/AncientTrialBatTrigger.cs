/*
 * Plays a particle effect on the clients when a player enters a trigger on the server.
 * NetworkStart subscribes to the trigger's server-side enter event, the handler sends an RPC with
 * the default receiver set, and ClientPlay starts the particle wherever that RPC arrives.
 */
using UnityEngine;
using HawkNetworking;

public class AncientTrialBatTrigger : HawkNetworkBehaviour
{
    [SerializeField]
    private WobblyPlayerCharacterTrigger characterTrigger;

    [SerializeField]
    private BaseParticle baseParticle;

    private byte RPC_CLIENT_PLAY;
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY = networkObject.RegisterRPC(ClientPlay);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if (characterTrigger)
        {
            characterTrigger.onServerPlayerEnter += OnServerPlayerEnter;
        }
    }

    private void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        // The RPC is skipped while the particle is already playing on this instance, so repeated
        // enters do not restart it.
        if (baseParticle && !baseParticle.IsPlaying())
        {
            networkObject.SendRPC(RPC_CLIENT_PLAY, default(RPCRecievers));
        }
    }

    private void ClientPlay(HawkNetReader reader, HawkRPCInfo info)
    {
        if (baseParticle)
        {
            baseParticle.Play();
        }
    }
}
