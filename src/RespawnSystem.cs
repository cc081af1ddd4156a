/*
 * Keeps track of which child respawn options each player controller may use, and turns that into a
 * respawn. On the server, a player entering the trigger registers this system with its controller
 * and is given the default options. Leaving the trigger, or the character being destroyed, queues
 * a removal that ServerUpdate applies after 0.1 s unless the player comes back first. Every change
 * marks the controller dirty. Each frame, ServerUpdate sends the controller's list of option
 * indices to its owner, and the client replaces its own copy with it. HandleRespawning then either
 * picks an option for the player or shows a prompt to choose from.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(WobblyPlayerCharacterTrigger))]
public class RespawnSystem : HawkNetworkBehaviour
{
    /// <summary>
    /// When false, the system always picks the option itself, even when several are available.
    /// </summary>
    [SerializeField]
    private bool bAllowPlayerOption = true;

    /// <summary>
    /// An option's position in this list is its index, the number used in the per-player lists and
    /// in network packets.
    /// </summary>
    protected List<RespawnOption> respawnOptions = new List<RespawnOption>();
    /// <summary>
    /// Maps each controller to its option indices, in the order they were made available. On the
    /// server an entry is removed once its list becomes empty.
    /// </summary>
    protected Dictionary<PlayerController, List<int>> avaliablePlayerRespawnOptions = new Dictionary<PlayerController, List<int>>();

    /// <summary>
    /// Controllers whose lists changed since the last ServerUpdate frame; each one appears at most
    /// once.
    /// </summary>
    private List<PlayerController> dirtyRespawnOptions = new List<PlayerController>();

    private byte RPC_CLIENT_UPDATE_AVALIABLE_RESPAWN_OPTIONS;

    private WobblyPlayerCharacterTrigger characterTrigger;

    private DefaultRespawnOption[] defaultRespawnOptions;

    /// <summary>
    /// Reused both to build outgoing packets and to decode incoming ones, so no new packet is
    /// allocated per message.
    /// </summary>
    private RespawnSystemPacket packetCache = new RespawnSystemPacket();

    /// <summary>
    /// Each entry pairs a controller with the time it left; OnServerPlayerExit keeps at most one
    /// entry per controller.
    /// </summary>
    private List<KeyValuePair<PlayerController, float>> pendingRespawnControllers = new List<KeyValuePair<PlayerController, float>>();

    protected override void Awake()
    {
        base.Awake();

        characterTrigger = GetComponent<WobblyPlayerCharacterTrigger>();
        defaultRespawnOptions = GetComponentsInChildren<DefaultRespawnOption>();

        // Fills the list in place; the order of the child components sets each option's index, and
        // server and client rely on it matching. Bound before the overlap pass too, since an option
        // without its system makes nothing available.
        GetComponentsInChildren(respawnOptions);
        if (respawnOptions != null)
        {
            for (int i = 0; i < respawnOptions.Count; i++)
            {
                RespawnOption option = respawnOptions[i];
                if (option)
                {
                    option.SetRespawnSystem(i, this);
                }
            }
        }

        // Players already inside the trigger raise no enter event, so they are handled here before
        // the handlers are subscribed.
        if (characterTrigger)
        {
            List<PlayerCharacter> playerCharacters = characterTrigger.GetOverlappingPlayers();

            for (int i = 0; i < playerCharacters.Count; i++)
            {
                if (playerCharacters[i])
                {
                    OnServerPlayerEnter(playerCharacters[i]);
                }
            }

            characterTrigger.onServerPlayerEnter += OnServerPlayerEnter;
            characterTrigger.onServerPlayerExit += OnServerPlayerExit;
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_UPDATE_AVALIABLE_RESPAWN_OPTIONS = networkObject.RegisterRPC(ClientUpdateAvaliableRespawnOptions);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // The update loop runs only on the server, and only if the object is active when the
        // network starts.
        if (networkObject.IsServer() && gameObject.activeInHierarchy)
        {
            StartCoroutine(ServerUpdate());
        }
    }

    protected override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        if (GameInstance.Instance)
        {
            // Hooks the controllers that already exist, then subscribes so later controllers are
            // hooked as well.
            GameInstance.Instance.IteratePlayerControllers(OnAssignedPlayerController);

            GameInstance.Instance.onAssignedPlayerController += OnAssignedPlayerController;
            GameInstance.Instance.onUnassignedPlayerController += OnUnassignedPlayerController;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (GameInstance.InstanceExists)
        {
            // Unhooks the destroyed-character handler from every controller, mirroring
            // NetworkPost.
            GameInstance.Instance.IteratePlayerControllers(OnUnassignedPlayerController);

            GameInstance.Instance.onAssignedPlayerController -= OnAssignedPlayerController;
            GameInstance.Instance.onUnassignedPlayerController -= OnUnassignedPlayerController;
        }

        // Each controller that still has options here is told to drop this system.
        foreach (KeyValuePair<PlayerController, List<int>> pair in avaliablePlayerRespawnOptions)
        {
            if (pair.Key)
            {
                pair.Key.RemoveRespawnSystem(this);
            }
        }
    }

    private IEnumerator ServerUpdate()
    {
        while (true)
        {
            // Waits a frame first, so each pass runs once per frame.
            yield return null;

            foreach (PlayerController controller in dirtyRespawnOptions)
            {
                if (controller)
                {
                    List<int> playerMakeRespawnOptions = null;
                    // A controller whose last option was removed has no entry. An empty packet is
                    // then sent, and the client sets its list to empty.
                    avaliablePlayerRespawnOptions.TryGetValue(controller, out playerMakeRespawnOptions);

                    packetCache.options.Clear();
                    if (playerMakeRespawnOptions != null)
                    {
                        packetCache.options.AddRange(playerMakeRespawnOptions);
                    }

                    // Sent only to the controller's owner: the controller's network ID first, then
                    // the packet bytes. ClientUpdateAvaliableRespawnOptions reads them back in
                    // this order.
                    networkObject.SendRPC(RPC_CLIENT_UPDATE_AVALIABLE_RESPAWN_OPTIONS, controller.networkObject.GetOwner(), controller.networkObject.GetNetworkID(), packetCache.SerializeNonAlloc());
                }
            }

            // Cleared before the removals below, so the changes those removals make are sent in
            // the next frame's pass.
            dirtyRespawnOptions.Clear();

            // Iterates backwards so RemoveAt does not shift entries that are still to be checked.
            for (int i = pendingRespawnControllers.Count - 1; i >= 0; i--)
            {
                // 0.1 s grace period: after an exit at t = 5.00, a re-entry at 5.05 cancels the
                // removal, otherwise the first frame at or after 5.10 removes all of the player's
                // options.
                if (Time.time - pendingRespawnControllers[i].Value >= 0.1f)
                {
                    if (pendingRespawnControllers[i].Key)
                    {
                        MakeAllPlayerRespawnOptionsUnavaliable(pendingRespawnControllers[i].Key);
                        pendingRespawnControllers[i].Key.RemoveRespawnSystem(this);
                    }
                    pendingRespawnControllers.RemoveAt(i);
                }
            }
        }
    }

    private void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        PlayerController controller = playerCharacter.GetPlayerController();
        if (controller)
        {
            // Coming back inside cancels any removal queued for this controller.
            pendingRespawnControllers.RemoveAll(x => x.Key == controller);

            controller.AddRespawnSystem(this);
            foreach (DefaultRespawnOption option in defaultRespawnOptions)
            {
                option.MakeAvaliable(controller);
            }
        }
    }

    private void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        PlayerController controller = playerCharacter.GetPlayerController();
        if (controller)
        {
            // Repeated exits keep the time of the first one, so the grace period is not extended.
            if (pendingRespawnControllers.FindIndex(x => x.Key == controller) == -1)
            {
                pendingRespawnControllers.Add(new KeyValuePair<PlayerController, float>(controller, Time.time));
            }
        }
    }

    private void OnServerPlayedDestroyed(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        // Ignores controllers that hold no options here, so characters elsewhere do not queue
        // removals.
        if (avaliablePlayerRespawnOptions.ContainsKey(playerController))
        {
            OnServerPlayerExit(playerCharacter);
        }
    }

    protected virtual void OnMakeAvaliable(RespawnOption respawnOption, PlayerController playerController)
    {
        MakePlayerRespawnOptionsDirty(playerController);
    }

    protected virtual void OnMakeUnavaliable(RespawnOption respawnOption, PlayerController playerController)
    {
        MakePlayerRespawnOptionsDirty(playerController);
    }

    /// <summary>
    /// Only works on the server, and only for options in this system's list. A duplicate request
    /// changes nothing and does not call the hook. Example: with [0, 2], adding 2 does nothing,
    /// while adding 1 gives [0, 2, 1].
    /// </summary>
    public void MakeAvaliable(RespawnOption respawnOption, PlayerController playerController)
    {
        if (respawnOptions == null)
        {
            return;
        }

        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        int index = respawnOptions.FindIndex(x => x == respawnOption);
        if (index >= 0)
        {
            List<int> maskedIndicies = null;
            if (avaliablePlayerRespawnOptions.TryGetValue(playerController, out maskedIndicies))
            {
                if (maskedIndicies.Contains(index) == false)
                {
                    maskedIndicies.Add(index);

                    OnMakeAvaliable(respawnOption, playerController);
                }
            }
            else
            {
                List<int> newList = new List<int>();
                newList.Add(index);

                avaliablePlayerRespawnOptions.Add(playerController, newList);

                OnMakeAvaliable(respawnOption, playerController);
            }
        }
    }

    /// <summary>
    /// The hook runs only when the index was actually present. Removing the last index deletes the
    /// controller's entry entirely.
    /// </summary>
    public void MakeUnavaliable(RespawnOption respawnOption, PlayerController playerController)
    {
        if (respawnOptions == null)
        {
            return;
        }

        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        int index = respawnOptions.FindIndex(x => x == respawnOption);
        List<int> maskedIndicies = null;
        if (index >= 0 && avaliablePlayerRespawnOptions.TryGetValue(playerController, out maskedIndicies))
        {
            if (maskedIndicies.Remove(index))
            {
                if (maskedIndicies.Count == 0)
                {
                    avaliablePlayerRespawnOptions.Remove(playerController);
                }
                OnMakeUnavaliable(respawnOption, playerController);
            }
        }
    }

    protected void MakePlayerRespawnOptionsDirty(PlayerController playerController)
    {
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        if (dirtyRespawnOptions.Contains(playerController) == false)
        {
            dirtyRespawnOptions.Add(playerController);
        }
    }

    protected void MakeAllPlayerRespawnOptionsUnavaliable(PlayerController playerController)
    {
        List<int> playerMakeRespawnOptions = null;
        if (avaliablePlayerRespawnOptions.TryGetValue(playerController, out playerMakeRespawnOptions))
        {
            // Walks backwards because MakeUnavaliable removes from this same list. The local
            // reference keeps the loop valid even after the dictionary entry is deleted.
            for (int i = playerMakeRespawnOptions.Count - 1; i >= 0; i--)
            {
                RespawnOption option = GetRespawnOption(playerMakeRespawnOptions[i]);
                if (option)
                {
                    MakeUnavaliable(option, playerController);
                }
            }
        }
    }

    /// <summary>
    /// Returns false when the controller has no options. With exactly one option, or with choice
    /// turned off here or by the caller, the system picks; otherwise the player is prompted.
    /// </summary>
    public bool HandleRespawning(PlayerController playerController, bool bUseAllowPlayerOption)
    {
        List<RespawnOption> options = GetRespawnOptions(playerController);
        if (options != null && options.Count > 0)
        {
            if (options.Count == 1 || !bAllowPlayerOption || !bUseAllowPlayerOption)
            {
                return HandleRespawning_SystemChoose(playerController, options);
            }
            else if (bAllowPlayerOption && bUseAllowPlayerOption)
            {
                return HandleRespawning_GivePlayerOptions(playerController);
            }
        }

        return false;
    }

    protected virtual bool HandleRespawning_SystemChoose(PlayerController playerController, List<RespawnOption> respawnOptions)
    {
        // The base choice is the last entry in the controller's list; on the server that is the
        // option made available most recently.
        RespawnOption respawnOption = respawnOptions[respawnOptions.Count - 1];
        if (respawnOption)
        {
            playerController.ClientRequestRespawn(respawnOption.GetIndex());

            return true;
        }

        return false;
    }

    protected bool HandleRespawning_GivePlayerOptions(PlayerController playerController)
    {
        // Sized for every option this system has, which is an upper bound on the number of
        // buttons.
        List<RespawnButtonAction> buttonActions = new List<RespawnButtonAction>(respawnOptions.Count);

        List<RespawnOption> options = GetRespawnOptions(playerController);
        for (int i = 0; i < options.Count; i++)
        {
            RespawnOption option = options[i];
            if (option)
            {
                // option is declared inside the loop body, so each button's closure captures its
                // own option.
                buttonActions.Add(new RespawnButtonAction(option.GetRespawnSprite(), () =>
                {
                    // The controller may have been destroyed before the button is pressed.
                    if (playerController)
                    {
                        playerController.ClientRequestRespawn(option.GetIndex());
                    }
                }));
            }
        }

        if (buttonActions.Count > 0)
        {
            UIPromptsCanvas.Instance.ShowRespawnPrompt(buttonActions.ToArray());

            return true;
        }

        return false;
    }

    protected virtual void OnAssignedPlayerController(PlayerController playerController)
    {
        playerController.onServerPlayerDestroyed += OnServerPlayedDestroyed;
    }

    protected virtual void OnUnassignedPlayerController(PlayerController playerController)
    {
        playerController.onServerPlayerDestroyed -= OnServerPlayedDestroyed;
        // Drops the controller's options locally, without marking it dirty, so nothing is sent for
        // this removal.
        avaliablePlayerRespawnOptions.Remove(playerController);
    }

    private void ClientUpdateAvaliableRespawnOptions(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server owns the lists, so it ignores this message.
        if (networkObject.IsServer())
        {
            return;
        }

        // If the network ID matches no controller, the payload is not read and the update is
        // dropped.
        PlayerController controller = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (controller)
        {
            packetCache.Deserialize(reader.ReadBytesAndSize());

            List<int> playerMakeRespawnOptions = null;
            if (avaliablePlayerRespawnOptions.TryGetValue(controller, out playerMakeRespawnOptions))
            {
                // An existing list is reused and refilled, so references to it held elsewhere see
                // the new contents.
                playerMakeRespawnOptions.Clear();
                playerMakeRespawnOptions.Capacity = packetCache.options.Count;
            }
            else
            {
                playerMakeRespawnOptions = new List<int>(packetCache.options.Count);
                avaliablePlayerRespawnOptions.Add(controller, playerMakeRespawnOptions);
            }

            playerMakeRespawnOptions.AddRange(packetCache.options);
        }
    }

    /// <summary>
    /// Builds a new list on each call, converting indices to options through the field; the local
    /// variable hides the field, hence this.
    /// </summary>
    public List<RespawnOption> GetRespawnOptions(PlayerController playerController)
    {
        List<RespawnOption> respawnOptions = new List<RespawnOption>();

        List<int> playerMakeRespawnOptions = null;
        if (avaliablePlayerRespawnOptions.TryGetValue(playerController, out playerMakeRespawnOptions))
        {
            for (int i = 0; i < playerMakeRespawnOptions.Count; i++)
            {
                respawnOptions.Add(this.respawnOptions[playerMakeRespawnOptions[i]]);
            }
        }

        return respawnOptions;
    }

    public RespawnOption GetAvaliableRespawnOption(PlayerController playerController, int respawnOption)
    {
        // A missing controller or a negative index gives null without a search.
        if (!playerController || respawnOption <= -1)
        {
            return null;
        }

        List<RespawnOption> options = GetRespawnOptions(playerController);
        if (options != null)
        {
            int largestIndex = 0;
            RespawnOption largestOption = null;

            foreach (RespawnOption option in options)
            {
                if (option)
                {
                    int index = option.GetIndex();
                    if (index == respawnOption)
                    {
                        return option;
                    }
                    else if (largestIndex <= index)
                    {
                        largestOption = option;
                    }
                }
            }

            // If we couldn't find the option from the index, just return the last one available
            return largestOption;
        }

        return null;
    }

    public RespawnOption GetRespawnOption(int respawnOption)
    {
        // An index outside the list gives null instead of throwing.
        if (respawnOption >= 0 && respawnOption < respawnOptions.Count)
        {
            return respawnOptions[respawnOption];
        }

        return null;
    }
}
