/*
 * Detects player characters inside a trigger on the server and replicates that set to clients,
 * raising enter and exit events on every peer. The server counts collider overlaps per character.
 * On a character's first overlap or last exit it edits a list of network ids, fires events through
 * the internal enter and exit paths, and sends the list to observers one frame later with a rising
 * update id. Clients drop updates whose id is not newer, diff the list against the previous one
 * and feed the same internal paths, waiting for a character's network object before entering it.
 * Newly connected players get the current list directly.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;

/// <summary>
/// Wire format: a one-byte count followed by that many 32-bit network ids.
/// </summary>
public class WobblyPlayerCharacterTriggerData : IHawkMessage
{
    public List<uint> charactersNetworkids = new List<uint>();

    public void Serialize(HawkNetWriter writer)
    {
        // The count is cast to a byte, so at most 255 ids are written; with 300 ids, the count and
        // the loop both become 44.
        byte serializeCount = (byte)charactersNetworkids.Count;
        writer.Write(serializeCount);
        for (int i = 0; i < serializeCount; i++)
        {
            writer.Write(charactersNetworkids[i]);
        }
    }

    public void Deserialize(HawkNetReader reader)
    {
        byte deserializeCount = reader.ReadByte();
        // The list is cleared first, so each message replaces the previous ids rather than merging
        // with them.
        charactersNetworkids.Clear();
        for (int i = 0; i < deserializeCount; i++)
        {
            charactersNetworkids.Add(reader.ReadUInt32());
        }
    }
}

public class WobblyPlayerCharacterTrigger : HawkNetworkSubBehaviour
{
    /* Do not use OnTriggerStay for detection */
    public WobblyPlayerCharacterTriggerCallback onFirstLocalPlayerEnter;
    public WobblyPlayerCharacterTriggerCallback onLastLocalPlayerExit;
    public WobblyPlayerCharacterTriggerCallback onLocalPlayerEnter;
    public WobblyPlayerCharacterTriggerCallback onLocalPlayerExit;

    /// <summary>
    /// Server events fire only where the character's network object reports IsServer, and local
    /// ones only for characters this peer owns. The plain ones fire on every peer.
    /// </summary>
    public WobblyPlayerCharacterTriggerCallback onServerFirstPlayerEnter;
    public WobblyPlayerCharacterTriggerCallback onServerLastPlayerExit;
    public WobblyPlayerCharacterTriggerCallback onServerPlayerEnter;
    public WobblyPlayerCharacterTriggerCallback onServerPlayerExit;

    public WobblyPlayerCharacterTriggerCallback onFirstPlayerEnter;
    public WobblyPlayerCharacterTriggerCallback onLastPlayerExit;
    public WobblyPlayerCharacterTriggerCallback onPlayerEnter;
    public WobblyPlayerCharacterTriggerCallback onPlayerExit;

    /// <summary>
    /// Collider overlap count per character, kept only on the server. Several colliders can resolve
    /// to one character, and only its first enter and last exit change membership.
    /// </summary>
    private Dictionary<PlayerCharacter, int> overlapping = new Dictionary<PlayerCharacter, int>();
    private List<PlayerCharacter> overlappingLocalPlayers = new List<PlayerCharacter>();
    /// <summary>
    /// Characters whose enter events have fired on this peer; the local list is the subset this
    /// peer owns.
    /// </summary>
    private List<PlayerCharacter> overlappingPlayers = new List<PlayerCharacter>();
    private WobblyPlayerCharacterTriggerData triggerData = new WobblyPlayerCharacterTriggerData();
    /// <summary>
    /// Client coroutines still waiting for a character's network object, keyed by network id. A
    /// repeat update does not start a second wait, and an exit can cancel the wait.
    /// </summary>
    private Dictionary<uint, Coroutine> waitingForCharactersCoroutines = new Dictionary<uint, Coroutine>();

    //prediction
    private byte RPC_CLIENT_PLAYERS_UPDATE;
    private Coroutine serverSendAllPendingOnEnterEventsCoroutine;
    /// <summary>
    /// On the server it is incremented before every send; on a client it holds the id of the last
    /// update applied.
    /// </summary>
    private uint triggerPacketUpdateid = 0;

    protected virtual void Awake()
    {
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAYERS_UPDATE = networkObject.RegisterRPC(ClientPlayersUpdate);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if (networkObject.IsServer())
        {
            // Players detected before this point may have had their send skipped by the
            // networkObject check, so the current list is sent now.
            if (overlappingPlayers.Count > 0)
            {
                ServerSendAllPendingOnEnterEvents();
            }
        }

        WobblyNetworkManager.Instance.onServerPlayerConnected += OnServerPlayerConnected;
    }

    protected virtual void OnDestroy()
    {
        for (int i = 0; i < overlappingPlayers.Count; i++)
        {
            if (overlappingPlayers[i])
            {
                // Both handlers are removed because on the server a character can carry both
                // subscriptions.
                overlappingPlayers[i].onPlayerDestroyed -= OnServerPlayerDestroyed;
                overlappingPlayers[i].onPlayerDestroyed -= PlayerExit_Internal;
            }
        }
        overlappingPlayers.Clear();

        if (WobblyNetworkManager.InstanceExists)
        {
            WobblyNetworkManager.Instance.onServerPlayerConnected -= OnServerPlayerConnected;
        }
    }

    private void OnServerPlayerConnected(HawkConnection connection)
    {
        if (overlappingPlayers.Count > 0)
        {
            if (networkObject != null && networkObject.IsServer())
            {
                // A joining connection gets the full current list. It takes its id from the shared
                // counter, so later broadcasts still carry larger ids.
                networkObject.SendRPC(RPC_CLIENT_PLAYERS_UPDATE, connection, ++triggerPacketUpdateid,
                    triggerData.SerializeNonAlloc());
            }
        }
    }

    #region Virtual Functions

    protected virtual void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        onFirstLocalPlayerEnter?.Invoke(playerCharacter);
    }

    protected virtual void OnLastLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        onLastLocalPlayerExit?.Invoke(playerCharacter);
    }

    protected virtual void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        onLocalPlayerEnter?.Invoke(playerCharacter);
    }

    protected virtual void OnLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        onLocalPlayerExit?.Invoke(playerCharacter);
    }

    protected virtual void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        // The destroy subscription lets a destroyed character leave the server's overlap count and
        // id list.
        playerCharacter.onPlayerDestroyed += OnServerPlayerDestroyed;
        onServerPlayerEnter?.Invoke(playerCharacter);
    }

    protected virtual void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        playerCharacter.onPlayerDestroyed -= OnServerPlayerDestroyed;
        onServerPlayerExit?.Invoke(playerCharacter);
    }

    protected virtual void OnServerFirstPlayerEnter(PlayerCharacter playerCharacter)
    {
        onServerFirstPlayerEnter?.Invoke(playerCharacter);
    }

    protected virtual void OnServerLastPlayerExit(PlayerCharacter playerCharacter)
    {
        onServerLastPlayerExit?.Invoke(playerCharacter);
    }

    #endregion Virtual Functions

    #region Prediction

    private void PlayerEnter(PlayerCharacter playerCharacter)
    {
        if (!playerCharacter || playerCharacter.networkObject == null)
            return;
        if (playerCharacter.IsDestroyed())
            return;

        // Only the server reaches here, through TriggerEnter; clients enter through
        // ClientPlayersUpdate instead.
        triggerData.charactersNetworkids.Add(playerCharacter.networkObject.GetNetworkID());
        PlayerEnter_Internal(playerCharacter);
        ServerSendAllPendingOnEnterEvents();
    }

    private void PlayerEnter_Internal(PlayerCharacter playerCharacter)
    {
        if (playerCharacter.IsDestroyed())
            return;

        // The count is taken before adding, so count == 0 marks the first character in.
        int count = overlappingPlayers.Count;
        overlappingPlayers.Add(playerCharacter);
        if (playerCharacter.networkObject.IsServer())
        {
            if (count == 0)
                OnServerFirstPlayerEnter(playerCharacter);
            OnServerPlayerEnter(playerCharacter);
        }
        // Subscribed on every peer, so a destroyed character leaves the local lists even without a
        // server update.
        playerCharacter.onPlayerDestroyed += PlayerExit_Internal;

        if (playerCharacter.networkObject.IsOwner())
        {
            overlappingLocalPlayers.Add(playerCharacter);
            if (overlappingLocalPlayers.Count == 1)
                OnFirstLocalPlayerEnter(playerCharacter);
            OnLocalPlayerEnter(playerCharacter);
        }

        if (count == 0)
        {
            onFirstPlayerEnter?.Invoke(playerCharacter);
            OnPlayerFirstEntered(playerCharacter);
        }
        onPlayerEnter?.Invoke(playerCharacter);
        OnPlayerEnter(playerCharacter);
    }

    protected virtual void OnPlayerEnter(PlayerCharacter playerCharacter)
    {
    }

    protected virtual void OnPlayerExit(PlayerCharacter playerCharacter)
    {
    }

    protected virtual void OnPlayerFirstEntered(PlayerCharacter playerCharacter)
    {
    }

    protected virtual void OnPlayerLastExited(PlayerCharacter playerCharacter)
    {
    }

    private void PlayerExit(PlayerCharacter playerCharacter)
    {
        triggerData.charactersNetworkids.Remove(playerCharacter.networkObject.GetNetworkID());
        PlayerExit_Internal(playerCharacter);
        ServerSendAllPendingOnEnterEvents();
    }

    private void PlayerExit_Internal(PlayerCharacter playerCharacter)
    {
        // Removal comes before the null checks so a destroyed character is still taken out of the
        // list. If it was not in the list, no events fire, so a second exit for the same character
        // does nothing.
        bool success = overlappingPlayers.Remove(playerCharacter);
        if (!playerCharacter || playerCharacter.networkObject == null)
            return;
        if (!success)
            return;

        if (playerCharacter.networkObject.IsServer())
        {
            if (overlappingPlayers.Count == 0)
                OnServerLastPlayerExit(playerCharacter);
            OnServerPlayerExit(playerCharacter);
        }
        playerCharacter.onPlayerDestroyed -= PlayerExit_Internal;

        if (playerCharacter.networkObject.IsOwner())
        {
            overlappingLocalPlayers.Remove(playerCharacter);
            if (overlappingLocalPlayers.Count == 0)
                OnLastLocalPlayerExit(playerCharacter);
            OnLocalPlayerExit(playerCharacter);
        }

        if (overlappingPlayers.Count == 0)
        {
            onLastPlayerExit?.Invoke(playerCharacter);
            OnPlayerLastExited(playerCharacter);
        }
        onPlayerExit?.Invoke(playerCharacter);
        OnPlayerExit(playerCharacter);
    }

    private void OnTriggerEnter(Collider other)
    {
        // Physics overlaps are counted only on the server; clients learn membership from RPCs.
        if (!HawkNetworkManager.DefaultInstance.IsServer())
            return;

        var playerBody = other.gameObject.GetComponent<PlayerBody>();
        if (playerBody)
        {
            var playerCharacter = playerBody.GetPlayerCharacter();
            TriggerEnter(playerCharacter);
        }
    }

    private void TriggerEnter(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            int playerRefCount;
            // Example: a character touching with two colliders counts 2, and PlayerEnter ran only
            // when it went from absent to 1.
            if (overlapping.TryGetValue(playerCharacter, out playerRefCount))
            {
                overlapping[playerCharacter] = ++playerRefCount;
            }
            else
            {
                overlapping.Add(playerCharacter, 1);
                PlayerEnter(playerCharacter);
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (!HawkNetworkManager.DefaultInstance.IsServer())
            return;

        var playerBody = other.gameObject.GetComponent<PlayerBody>();
        if (playerBody)
        {
            var playerCharacter = playerBody.GetPlayerCharacter();
            TriggerExit(playerCharacter);
        }
    }

    private void TriggerExit(PlayerCharacter playerCharacter)
    {
        int playerRefCount;
        if (playerCharacter && overlapping.TryGetValue(playerCharacter, out playerRefCount))
        {
            playerRefCount = --overlapping[playerCharacter];
            // Exit runs only when the count reaches zero; an exit for a character that was never
            // counted is ignored.
            if (playerRefCount <= 0)
            {
                overlapping.Remove(playerCharacter);
                PlayerExit(playerCharacter);
            }
        }
    }

    private void OnServerPlayerDestroyed(PlayerCharacter playerCharacter)
    {
        // Drops the whole count at once, whatever its value, then exits as if the last collider
        // had left.
        overlapping.Remove(playerCharacter);
        PlayerExit(playerCharacter);
    }

    private void ServerSendAllPendingOnEnterEvents()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            // Restarting the coroutine batches every change made in one frame into a single
            // update.
            if (serverSendAllPendingOnEnterEventsCoroutine != null)
                StopCoroutine(serverSendAllPendingOnEnterEventsCoroutine);
            serverSendAllPendingOnEnterEventsCoroutine = StartCoroutine(ServerSendAllPendingOnEnterEventsCoroutine());
        }
    }

    private IEnumerator ServerSendAllPendingOnEnterEventsCoroutine()
    {
        yield return null;
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_PLAYERS_UPDATE, RPCRecievers.Observers, ++triggerPacketUpdateid,
                    triggerData.SerializeNonAlloc());
        }
        serverSendAllPendingOnEnterEventsCoroutine = null;
    }

    /// <summary>
    /// Scratch list shared by all instances; it is filled and read within a single call.
    /// </summary>
    private static List<uint> StaticPreviousCache = new List<uint>();

    private void ClientPlayersUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        uint receivedUpdateid = reader.ReadUInt32();
        // Updates that arrive out of order or twice are dropped. Example: after id 7 is applied,
        // ids 5 and 7 are ignored and 8 is applied.
        if (receivedUpdateid <= triggerPacketUpdateid)
            return;
        triggerPacketUpdateid = receivedUpdateid;

        StaticPreviousCache.Clear();
        StaticPreviousCache.AddRange(triggerData.charactersNetworkids);
        triggerData.Deserialize(reader.ReadBytesAndSize());

        GameInstance gameInstance = GameInstance.Instance;
        for (int i = 0; i < StaticPreviousCache.Count; i++)
        {
            // Ids missing from the new list exit. A pending wait for such an id is stopped first
            // so the character does not enter late.
            if (!triggerData.charactersNetworkids.Contains(StaticPreviousCache[i]))
            {
                Coroutine coroutine;
                if (waitingForCharactersCoroutines.TryGetValue(StaticPreviousCache[i], out coroutine))
                {
                    if (coroutine != null)
                        StopCoroutine(coroutine);
                    waitingForCharactersCoroutines.Remove(StaticPreviousCache[i]);
                }

                // A character that cannot be found gives null, which PlayerExit_Internal ignores
                // after its list removal.
                PlayerCharacter playerCharacter = gameInstance.GetPlayerCharacterByNetworkID(StaticPreviousCache[i]);
                PlayerExit_Internal(playerCharacter);
            }
        }

        for (int i = 0; i < triggerData.charactersNetworkids.Count; i++)
        {
            // New ids start a wait for the character's network object, and enter runs only if the
            // object still exists at that point.
            if (!StaticPreviousCache.Contains(triggerData.charactersNetworkids[i])
                && !waitingForCharactersCoroutines.ContainsKey(triggerData.charactersNetworkids[i]))
            {
                waitingForCharactersCoroutines.Add(triggerData.charactersNetworkids[i],
                    StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerCharacter>(triggerData.charactersNetworkids[i], x =>
                    {
                        if (x) //make sure oject hasn't been destroyed
                            PlayerEnter_Internal(x);
                    })));
            }
        }
    }

    #endregion Prediction

    public void ServerIterateOverlappingPlayerCharacters(Action<PlayerCharacter> expression)
    {
        if (expression != null)
        {
            // Iterates the server's overlap counts, so on a client this visits nothing.
            foreach (var item in overlapping)
            {
                if (item.Key)
                {
                    expression(item.Key);
                }
            }
        }
    }

    public bool IsServerCharactersOverlapping()
    { return overlapping.Count > 0; }

    public bool ContainsLocalPlayers() { return overlappingLocalPlayers.Count > 0; }

    /// <summary>
    /// Returns the live lists, so callers see later changes.
    /// </summary>
    public List<PlayerCharacter> GetOverlappingPlayers() { return overlappingPlayers; }
    public List<PlayerCharacter> GetOverlappingLocalPlayers() { return overlappingLocalPlayers; }

    public delegate void WobblyPlayerCharacterTriggerCallback(PlayerCharacter playerCharacter);
}
