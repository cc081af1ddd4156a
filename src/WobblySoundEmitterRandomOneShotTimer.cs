/*
 * While at least one player is inside the trigger, the server runs a coroutine. After each random
 * wait it may pick one of the configured events and broadcast its index. Clients play that event
 * at this object's position, but only if one of their local players is inside. The coroutine
 * starts on the first server-side entry and stops on the last exit.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class WobblySoundEmitterRandomOneShotTimer : WobblyPlayerCharacterTrigger
{
    [SerializeField] private float minPlayTime = 18;
    [SerializeField] private float maxPlayTime = 28;

    [SerializeField] [Range(0f, 1f)] private float chanceToPlay = 0.75f;
    [SerializeField] [FMODUnity.EventRef] private string[] sounds = null;

    private byte RPC_CLIENT_PLAY;

    private Coroutine serverCoroutine;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY = networkObject.RegisterRPC(ClientPlay);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected override void OnServerFirstPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnServerFirstPlayerEnter(playerCharacter);

        // The null-coalescing assignment keeps a second entry from starting another loop while one
        // is running.
        serverCoroutine ??= StartCoroutine(ServerUpdate());
    }

    protected override void OnServerLastPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnServerLastPlayerExit(playerCharacter);

        if (serverCoroutine != null)
        {
            StopCoroutine(serverCoroutine);

            serverCoroutine = null;
        }
    }

    private IEnumerator<object> ServerUpdate()
    {
        float nextPlayTime = UnityEngine.Random.Range(minPlayTime, maxPlayTime);
        float previousTime = Time.time;

        while (true)
        {
            yield return null;

            // Each round waits a random span counted from the previous round, for example 23 s
            // within the default range of 18 to 28 s.
            if (Time.time - previousTime < nextPlayTime)
            {
                continue;
            }

            nextPlayTime = UnityEngine.Random.Range(minPlayTime, maxPlayTime);
            previousTime = Time.time;

            // Rolls once per elapsed wait. With chanceToPlay at 0.75, a roll above 0.75 skips the
            // round, which happens about one time in four.
            if (UnityEngine.Random.value > chanceToPlay)
            {
                continue;
            }
            
            if (chanceToPlay < 0 || sounds.Length == 0)
            {
                continue;
            }

            // The integer Range excludes its upper bound, so the index runs from 0 to
            // sounds.Length - 1.
            byte soundIndex = (byte)UnityEngine.Random.Range(0, sounds.Length);

            networkObject.SendRPC(RPC_CLIENT_PLAY, RPCRecievers.AllClients, soundIndex);
        }
    }

    private void ClientPlay(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!ContainsLocalPlayers())
        {
            return;
        }

        byte soundIndex = reader.ReadByte();

        // An index outside this client's array is ignored.
        if (sounds != null && sounds.Length > soundIndex)
        {
            FMODUnity.RuntimeManager.PlayOneShot(sounds[soundIndex], transform.position);
        }
    }
}
