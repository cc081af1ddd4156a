/*
 * Tracks which Rewired input players on this machine are bound to spawned player controllers, and
 * lets an unbound input player join as an extra splitscreen player by pressing LocalPlayerJoin.
 * LateUpdate polls each unbound input player and shows or hides a join prompt. On the button press
 * it opens the save-slot selector, stores the chosen slot under a free local id and sends a join
 * request, which the host handles directly. The server spawns a controller for the requesting
 * connection and answers with message 106. Dropouts travel as message 107, and all three ids
 * arrive through the network manager's message event.
 */
using HawkNetworking;
using Rewired;
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

/// <summary>
/// Wire payload for join, confirm and dropout messages. Serialize and Deserialize must keep the
/// same field order (int, uint, string). Join requests leave playerControllerid at 0, and dropout
/// requests leave displayName unset.
/// </summary>
internal struct LocalPlayerMessage : IHawkMessage
{
	public int localPlayerid;
	public uint playerControllerid;
	public string displayName;

	public void Deserialize(HawkNetReader reader)
	{
		localPlayerid = reader.ReadInt32();
		playerControllerid = reader.ReadUInt32();
		displayName = reader.ReadString();
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.Write(localPlayerid);
		writer.Write(playerControllerid);
		writer.Write(displayName);
	}
}

/// <summary>
/// Manages the amount of players on the local system and how they interact with other controllers.
/// </summary>
[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.ExistsInScene, false)]
public class LocalPlayerManager : UnitySingleton<LocalPlayerManager>
{
	/// <summary>
	/// One entry per Rewired player, in Rewired index order. The value is null while that input
	/// player has no controller bound. Entries are replaced in place, and entries are only added in
	/// Awake.
	/// </summary>
	private List<KeyValuePair<Player, PlayerController>> players = new List<KeyValuePair<Player, PlayerController>>();

	private UIConstantCanvas constantCanvas;
	private UISaveSystemCanvas saveSystemInstance;

	/// <summary>
	/// When false, IsLocalPlayerAbleToJoin refuses, so no join prompt shows and the server rejects
	/// join requests.
	/// </summary>
	private bool bSplitscreenEnabled = true;

	/// <summary>
	/// Whether the player selector was visible at the end of the previous LateUpdate. A join press
	/// is ignored while this is true, so no second selector opens over one that was just showing.
	/// </summary>
	private bool bShowingSaveSystemPrev = false;

	protected override void Awake()
	{
        base.Awake();

		// The list is built once, so Rewired players added later are not tracked.
		for(int i = 0; i < ReInput.players.Players.Count; i++)
		{
			players.Add(new KeyValuePair<Player, PlayerController>(ReInput.players.GetPlayer(i), null));
		}
    }

	private void OnEnable()
	{
		// Subscribes only if the network manager exists when this component is enabled; otherwise
		// messages 105 to 107 are not handled here.
		if (WobblyNetworkManager.Instance)
		{
			WobblyNetworkManager.Instance.onMessageRecieved += OnMessageRecieved;
		}
	}

	private void OnDisable()
	{
		if (WobblyNetworkManager.InstanceExists)
		{
			WobblyNetworkManager.Instance.onMessageRecieved -= OnMessageRecieved;
		}
	}

	/// <summary>
	/// Binds the controller to the input player mapped from its local id. If no entry matches that
	/// player, nothing changes.
	/// </summary>
	public void ClientSetLocalPlayer(PlayerController playerController)
	{
		int localPlayerID = playerController.GetLocalPlayerid();
		Player player = PlatformInstance.Instance.GetRewiredPlayerByLocalID(localPlayerID);

		for(int i = 0; i < players.Count; i++)
		{
            if (players[i].Key == player)
			{
                players[i] = new KeyValuePair<Player, PlayerController>(player, playerController);
				return;
            }
        }
	}

    private void LateUpdate()
    {
        // The singletons are fetched every frame, and the whole pass is skipped until the canvas,
        // the save canvas and a gamemode all exist.
        constantCanvas = UIConstantCanvas.Instance;
        saveSystemInstance = UnitySingleton<UISaveSystemCanvas>.Instance;
        BaseGamemode currentGamemode = GameInstance.Instance.GetGamemode();

        if (constantCanvas && saveSystemInstance && currentGamemode)
        {
            for (int i = 0; i < players.Count; i++)
            {
                KeyValuePair<Player, PlayerController> playerKeyPair = players[i];

                bool bValidCanvas = false;
                Player player = playerKeyPair.Key;

                // The prompt is offered only to input players that have an active controller, are
                // not yet bound, and may join under the current limits.
                if (player.controllers.GetLastActiveController() != null && !playerKeyPair.Value && HasActiveController(player) && IsLocalPlayerAbleToJoin())
                {
                    bValidCanvas = true;

                    if (player.GetButtonDown("LocalPlayerJoin") && !bShowingSaveSystemPrev)
                    {
                        // The callback receives the chosen save slot. The selector is opened for
                        // the controller of local player 0.
                        saveSystemInstance.ShowPlayerSelector((slotSelected) => {

                            if(player != null)
                            {
                                // The free id is picked when a slot is chosen, not when the button
                                // is pressed.
                                int freeLocalId = GetAvaliableLocalId();

                                if(freeLocalId == -1)
                                {
                                    Debug.LogError("Something has gone wrong with splitscreen");
                                    return;
                                }

                                // Maps the free local id to this input player, so
                                // ClientRequestLocalPlayerJoin reads the same id back through
                                // GetLocalIDFromRewiredPlayer.
                                PlatformInstance.Instance.SetRewiredPlayerByLocalID(freeLocalId, player);

                                if(LocalPlayerPlayerSelect.ContainsKey(freeLocalId))
                                {
                                    LocalPlayerPlayerSelect[freeLocalId] = slotSelected;
                                }
                                else
                                {
                                    LocalPlayerPlayerSelect.Add(freeLocalId, slotSelected);
                                }
                            }

                            ClientRequestLocalPlayerJoin(player);

                        }, GameInstance.Instance.GetPlayerControllerByLocalID(0));
                    }
                }

                if(bValidCanvas)
                {
                    constantCanvas.ShowLocalPlayerJoin("LocalPlayerJoin", player);
                }
                else
                {
                    constantCanvas.HideLocalPlayerJoin(player);
                }
            }
            // Recorded after the loop so that every input player this frame is checked against the
            // previous frame's selector state.
            bShowingSaveSystemPrev = saveSystemInstance.IsShowingPlayerSelect();
        }
    }

	private bool HasActiveController(Player player)
	{
		if (player == null) return false;
		if (player.controllers.GetLastActiveController() == null) return false;

		return true;
    }

	/// <summary>
	/// The checks run in order: splitscreen flag, game instance, connection, server capacity
	/// (skipped offline), then the local cap. All controllers are counted. For example, with
	/// maxPlayers 4 and 4 controllers present online, this returns false.
	/// </summary>
	private bool IsLocalPlayerAbleToJoin()
	{
		if (!bSplitscreenEnabled) return false;
		if (!GameInstance.Instance) return false;

		if (!HawkNetworkManager.DefaultInstance.IsConnected()) return false;

		int currentPlayersCount = GameInstance.Instance.GetPlayerControllers().Count;

		HawkServerInformationMessage serverInformation = HawkNetworkManager.DefaultInstance.GetServerInformation();

		if(!HawkNetworkManager.DefaultInstance.IsOffline())
		{
			if (currentPlayersCount >= serverInformation.maxPlayers)
			{
				return false;
			}
		}

		if (currentPlayersCount >= GameInstance.GetMaxAllowedLocalPlayers()) return false;

		return true;
    }

	/// <summary>
	/// Disabling asks every local splitscreen controller to drop out. Enabling only allows joins
	/// again.
	/// </summary>
	public void SetSplitscreenEnabled(bool bSplitscreenEnabled)
	{
		this.bSplitscreenEnabled = bSplitscreenEnabled;

		if (!bSplitscreenEnabled)
		{
			GameInstance.Instance.IterateLocalPlayerControllers((x) =>
			{
				if (x.IsSplitscreenPlayer())
				{
					ClientRequestLocalPlayerDropout(x);
				}
			});
		}
	}

	/// <summary>
	/// Builds the candidate ids 0 to playerCount-1, removes the ids held by local controllers, and
	/// returns the lowest one left, or -1 if none. For example, with 4 Rewired players and local
	/// ids 0 and 2 taken, [1,3] remain and 1 is returned. The temp list is disposed before
	/// returning.
	/// </summary>
	private int GetAvaliableLocalId()
	{
        List<PlayerController> playerControllers = GameInstance.Instance.GetPlayerControllers();

        NativeList<int> ids = new NativeList<int>(Allocator.Temp);

		for(int i = 0; i < ReInput.players.playerCount; i++)
		{
			ids.Add(i);
		}

		for(int i = 0; i < playerControllers.Count; i++)
		{
			PlayerController playerController = playerControllers[i];
			if(playerController && playerController.IsLocal())
			{
				int index = ids.IndexOf(playerController.GetLocalPlayerid());
				ids.RemoveAt(index);
			}
		}

		int newID = -1;

		if(ids.Length > 0)
		{
			newID = ids[0];
		}

		ids.Dispose();

		return newID;
    }

	/// <summary>
	/// 105 is a join request and 107 a dropout request, both handled as server. 106 is the join
	/// confirmation, handled as client. Other ids are ignored.
	/// </summary>
	private void OnMessageRecieved(HawkConnection player, int messageid, ArraySegment<byte> data)
	{
		if(messageid == 105)
		{
			ServerRequestLocalPlayerJoin(data, player);
		}
		else if(messageid == 106)
		{
			ClientLocalPlayerConnected(data);
		}
		else if (messageid == 107)
		{
			ServerRequestLocalPlayerDropout(data, player);
		}
	}

	/// <summary>
	/// Clears the binding in players before anything is sent. The request goes out only if this
	/// controller was bound here.
	/// </summary>
	public void ClientRequestLocalPlayerDropout(PlayerController playerController)
	{
        if (playerController == null) return;
        if (!HawkNetworkManager.DefaultInstance.IsConnected()) return;

        LocalPlayerMessage message = new LocalPlayerMessage();

        message.localPlayerid = playerController.GetLocalPlayerid();
        message.playerControllerid = playerController.networkObject.GetNetworkID();

		bool bFound = false;
        for (int i = 0; i < players.Count; i++)
        {
            KeyValuePair<Player, PlayerController> playerKeyPair = players[i];

            if (playerKeyPair.Value == playerController)
            {
                players[i] = new KeyValuePair<Player, PlayerController>(playerKeyPair.Key, null);
                bFound = true;
            }
        }

        if (bFound)
        {
            // The host calls the server handler directly with its own connection instead of
            // sending the message to itself.
            if (HawkNetworkManager.DefaultInstance.IsServer())
            {
                ServerRequestLocalPlayerDropout(message.SerializeNonAlloc(), HawkNetworkManager.DefaultInstance.GetMe());
            }
            else
            {
                HawkNetworkManager.DefaultInstance.HawkSendMessageServer(HawkDeliveryMethod.ReliableSequenced, 107, message.SerializeNonAlloc());
            }
        }
    }

	private void ClientRequestLocalPlayerJoin(Player player)
	{
        if (player == null) return;
        if (!HawkNetworkManager.DefaultInstance.IsConnected()) return;


        LocalPlayerMessage message = new LocalPlayerMessage();

        message.localPlayerid = PlatformInstance.Instance.GetLocalIDFromRewiredPlayer(player);

        // The display name is this peer's player name joined by an underscore to the Rewired
        // player id.
        message.displayName = HawkNetworkManager.DefaultInstance.GetMyPlayerName() + "_" + player.id;

		if(HawkNetworkManager.DefaultInstance.IsServer())
        {
			ServerRequestLocalPlayerJoin(message.SerializeNonAlloc(), HawkNetworkManager.DefaultInstance.GetMe());
        }
		else
		{
            HawkNetworkManager.DefaultInstance.HawkSendMessageServer(HawkDeliveryMethod.ReliableSequenced, 105, message.SerializeNonAlloc());
        }
    }

    /// <summary>
    /// Local id 0 is never destroyed, so only splitscreen controllers are removed. Setting the flag
    /// blocks join presses until the next LateUpdate refreshes it.
    /// </summary>
    private void ServerRequestLocalPlayerDropout(PlayerController playerController)
    {
		if (playerController == null) return;
		if (playerController.networkObject == null) return;

		if(playerController.GetLocalPlayerid() > 0)
		{
			playerController.networkObject.Destroy();
        }
		bShowingSaveSystemPrev = true;
    }

	/// <summary>
	/// Sends the confirmation only to the connection that asked. The host's own request is handled
	/// locally.
	/// </summary>
	private void ServerLocalPlayerConnected(HawkConnection player, int localPlayerid, PlayerController newPlayerController)
	{
		if (player == null) return;
        if (!HawkNetworkManager.DefaultInstance.IsConnected()) return;

        if (!HawkNetworkManager.DefaultInstance.IsServer()) return;

        LocalPlayerMessage message = new LocalPlayerMessage();

        message.localPlayerid = localPlayerid;
        message.playerControllerid = newPlayerController.networkObject.GetNetworkID();

		if(player.IsHost)
		{
			ClientLocalPlayerConnected(message.SerializeNonAlloc());
		}
		else
		{
            HawkNetworkManager.DefaultInstance.HawkSendMessage(HawkDeliveryMethod.ReliableSequenced, 106, message.SerializeNonAlloc(), new HawkConnection[] { player });
        }
    }

    private void ClientLocalPlayerConnected(ArraySegment<byte> data)
    {
        data.Deserialize<LocalPlayerMessage>();
    }

    /// <summary>
    /// The server re-checks the limits against its own state. Requests for local id 0 are ignored.
    /// A controller is spawned for the requesting connection with the requested local id, then
    /// named from the message.
    /// </summary>
    private void ServerRequestLocalPlayerJoin(ArraySegment<byte> data, HawkConnection player)
    {
		if (!IsLocalPlayerAbleToJoin()) return;

        LocalPlayerMessage message = data.Deserialize<LocalPlayerMessage>();

		int localPlayerid = message.localPlayerid;

		if(localPlayerid > 0)
		{
			BaseGamemode currentGamemode = GameInstance.Instance.GetGamemode();
			if(currentGamemode)
			{
				currentGamemode.SpawnPlayerController(player, (playerController) =>
				{
					if(playerController)
					{
						ServerLocalPlayerConnected(player, localPlayerid, playerController);

						playerController.SetServerPlayerName(message.displayName);
					}
                }, localPlayerid);
            }
		}

    }


    /// <summary>
    /// A dropout is honoured only if the controller found by network id is owned by the sending
    /// connection. Local id 0 is ignored.
    /// </summary>
    private void ServerRequestLocalPlayerDropout(ArraySegment<byte> data, HawkConnection player)
    {
        LocalPlayerMessage message = data.Deserialize<LocalPlayerMessage>();

        int localPlayerid = message.localPlayerid;

        if (localPlayerid > 0)
        {
            BaseGamemode currentGamemode = GameInstance.Instance.GetGamemode();
            if (currentGamemode)
            {
                PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(message.playerControllerid);
                if (playerController && playerController.networkObject.GetOwner() == player)
                {
                    ServerRequestLocalPlayerDropout(playerController);
                }
            }
        }
    }

	/// <summary>
	/// Overwrites entry 0 from the save manager's last selected slot on every call, then returns
	/// the slot for the given id. An id with no entry returns 0.
	/// </summary>
	public static int GetPlayerSelectedSlot(int localPlayerid)
	{
		if(LocalPlayerPlayerSelect.ContainsKey(0))
		{
			LocalPlayerPlayerSelect[0] = SaveGameManager.Instance.GetLastSelectedPlayerSlot();
		}
		else
		{
			LocalPlayerPlayerSelect.Add(0, SaveGameManager.Instance.GetLastSelectedPlayerSlot());
		}

		int selectedSlot = 0;
		LocalPlayerPlayerSelect.TryGetValue(localPlayerid, out selectedSlot);
		return selectedSlot;
	}

	/// <summary>
	/// Static, so it is shared by every instance and kept for the lifetime of the process. It maps
	/// a local player id to its chosen save slot.
	/// </summary>
	private static Dictionary<int, int> LocalPlayerPlayerSelect = new Dictionary<int, int>();
}
