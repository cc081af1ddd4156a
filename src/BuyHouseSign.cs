/*
 * A network-synced sign that lets a player buy or sell the house it is bound to. When a local
 * player enters the attached enter/exit interaction, the house canvas shows the buy panel, and
 * leaving hides it; that panel then calls Buy, Sell or Cancel. On the server, Buy and Sell act on
 * the house directly and then ask the interaction to exit the player. On clients they send the
 * player's network ID to the server, which checks that the sender owns that player and then
 * repeats the call. InitializeHouse binds the house, and the server broadcasts the house's network
 * ID so clients can link the house back to this sign.
 */
using System;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
[RequireComponent(typeof(MinimapIcon))]
[RequireComponent(typeof(MeshFilter))]
public class BuyHouseSign : HawkNetworkBehaviour
{
	/// <summary>
	/// RPC IDs assigned in RegisterRPCs; SendRPC calls rely on registration having already
	/// happened.
	/// </summary>
	private byte RPC_SERVER_PLAYER_BUY;
	private byte RPC_SERVER_PLAYER_SELL;
	private byte RPC_CLIENT_INITIALIZE_HOUSE;


	[SerializeField] Mesh soldMesh;
	[SerializeField] Mesh forSaleMesh;


	ActionEnterExitInteract actionInteract;

	BuyableHouse house;
	MinimapIcon minimapIcon;
	MeshFilter meshFilter;

	/// <summary>
	/// Built once in the constructor so the same delegate instance passed to AddCallback in
	/// OnEnable is the one passed to RemoveCallback in OnDisable.
	/// </summary>
	Action<GameplayCamera> onCameraPreCullAction;




	public BuyHouseSign()
	{
		onCameraPreCullAction = OnCameraPreCull;
	}

	protected override void Awake()
	{
		base.Awake();

		meshFilter = GetComponent<MeshFilter>();

		actionInteract = GetComponent<ActionEnterExitInteract>();
		if (actionInteract)
		{
			actionInteract.onDriverChanged += OnDriverChanged;
		}

		minimapIcon = GetComponent<MinimapIcon>();
	}

	private void OnEnable()
	{
		// Subscribes only if the camera manager exists at enable time; nothing retries later, so a
		// sign enabled before the manager exists never swaps meshes.
		if (GameplayCameraManager.Instance)
		{
			GameplayCameraManager.Instance.onCameraPreCull.AddCallback(onCameraPreCullAction);
		}
	}

	private void OnDisable()
	{
		if (GameplayCameraManager.InstanceExists)
		{
			GameplayCameraManager.Instance.onCameraPreCull.RemoveCallback(onCameraPreCullAction);
		}
	}

	protected override void OnValidate()
	{
		base.OnValidate();
	}

	#region Overrides

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		if (networkObject.IsServer())
		{
			//houses needs to be transfer so we make it not interactable untill its received.
			if (!house)
			{
				actionInteract.SetInteractable(false);
			}
		}
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_SERVER_PLAYER_BUY = networkObject.RegisterRPC(ServerPlayerBuy);
		RPC_SERVER_PLAYER_SELL = networkObject.RegisterRPC(ServerPlayerSell);
		RPC_CLIENT_INITIALIZE_HOUSE = networkObject.RegisterRPC(ClientInitializeHouse);
	}

	#endregion

	/// <summary>
	/// Runs before each camera culls, so each camera's player can see a different mesh: the sold
	/// mesh if that player owns the house, otherwise the for-sale mesh. Nothing changes until a
	/// house is bound.
	/// </summary>
	void OnCameraPreCull(GameplayCamera gameplayCamera)
	{
		if (house != null && meshFilter != null)
		{
			if (house.IsHouseOwner(gameplayCamera.GetPlayerController()))
			{
				meshFilter.sharedMesh = soldMesh;
			}
			else
			{
				meshFilter.sharedMesh = forSaleMesh;
			}
		}
	}

	/// <summary>
	/// Entering is checked first: if the driver changes from one local player to another, only the
	/// new player's panel is shown and no exit is called for the previous one.
	/// </summary>
	private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		if (currentDriver && currentDriver.IsLocal())
		{
			OnLocalPlayerEntered(currentDriver);
		}
		else if (previousDriver && previousDriver.IsLocal())
		{
			OnLocalPlayerExited(previousDriver);
		}
	}

	void OnLocalPlayerEntered(PlayerController playerController)
	{
		if (!playerController)
			return;

		if (playerController.IsLocal())
		{
			PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
			if (playerBasedUI)
			{
				UIPlayerBasedGameplayCanvas canvas = playerBasedUI.GetUIGameplayCanvas();
				if (canvas)
				{
					canvas.GetHouseCanvas()?.ShowBuyHouse(this);
				}
			}
		}
	}

	void OnLocalPlayerExited(PlayerController playerController)
	{
		if (!playerController)
			return;

		if (playerController.IsLocal())
		{
			PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
			if (playerBasedUI)
			{
				UIPlayerBasedGameplayCanvas canvas = playerBasedUI.GetUIGameplayCanvas();
				if (canvas)
				{
					canvas.GetHouseCanvas()?.HideBuyHouse();
				}
			}
		}
	}

	/// <summary>
	/// On a client this sends only the player's network ID; ServerPlayerBuy resolves it and calls
	/// Buy again, which then takes the server branch.
	/// </summary>
	public void Buy(PlayerController playerController)
	{
		if (!playerController)
			return;

		if (networkObject.IsServer())
		{
			if (house)
			{
				house.Buy(playerController);
			}

			// The exit is requested even when no house is bound, so the player is always released
			// from the sign after a server-side buy.
			if (actionInteract)
			{
				actionInteract.RequestExit(playerController);
			}
		}
		else
		{
			networkObject.SendRPC(RPC_SERVER_PLAYER_BUY, HawkNetworking.RPCRecievers.Server,
				playerController.networkObject.GetNetworkID());
		}
	}

	public void Sell(PlayerController playerController)
	{
		if (!playerController)
			return;

		if (networkObject.IsServer())
		{
			if (house)
			{
				house.Sell(playerController);
			}

			if (actionInteract)
			{
				actionInteract.RequestExit(playerController);
			}
		}
		else
		{
			networkObject.SendRPC(RPC_SERVER_PLAYER_SELL, HawkNetworking.RPCRecievers.Server,
				playerController.networkObject.GetNetworkID());
		}
	}

	/// <summary>
	/// There is no server check here, so the exit request is made directly from whichever peer
	/// calls Cancel.
	/// </summary>
	public void Cancel(PlayerController playerController)
	{
		if (!playerController)
			return;

		if (actionInteract)
		{
			actionInteract.RequestExit(playerController);
		}
	}

	/// <summary>
	/// The field is set immediately so that GetBuyableHouse and the mesh swap work at once. The
	/// networked step waits for networkStart when this sign has no network object yet.
	/// </summary>
	public void InitializeHouse(BuyableHouse house)
	{
		this.house = house;
		if (networkObject == null)
		{
			networkStart.AddCallback(x =>
			{
				InitializeHouse_Internal(house);
			});
		}
		else
		{
			InitializeHouse_Internal(house);
		}
	}

	void InitializeHouse_Internal(BuyableHouse house)
	{
		if (networkObject.IsServer())
		{
			if (house)
			{
				if (actionInteract)
				{
					actionInteract.SetInteractable(true);
				}

				// If the house is not networked yet, its network ID does not exist, so the
				// broadcast waits for the house's own network start.
				if (house.networkObject != null)
				{
					networkObject.SendRPC(RPC_CLIENT_INITIALIZE_HOUSE, true, HawkNetworking.RPCRecievers.Broadcast,
						house.networkObject.GetNetworkID());
				}
				else
				{
					house.networkStart.AddCallback(x =>
					{
						networkObject.SendRPC(RPC_CLIENT_INITIALIZE_HOUSE, true, HawkNetworking.RPCRecievers.Broadcast,
							x.GetNetworkID());
					});
				}
			}
		}
	}

	void ServerPlayerBuy(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!networkObject.IsServer())
			return;

		uint playerControllerNetworkID = reader.ReadUInt32();
		PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkID);
		// The ownership check restricts a client to buying for a player it owns; an unknown ID or
		// a player owned by someone else is ignored.
		if (playerController && playerController.networkObject.GetOwner() == info.sender)
		{
			Buy(playerController);
		}
	}

	void ServerPlayerSell(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!networkObject.IsServer())
			return;

		uint playerControllerNetworkID = reader.ReadUInt32();
		PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkID);
		if (playerController && playerController.networkObject.GetOwner() == info.sender)
		{
			Sell(playerController);
		}
	}

	void ClientInitializeHouse(HawkNetReader reader, HawkRPCInfo info)
	{
		if (networkObject.IsServer())
			return;

		uint houseNetworkID = reader.ReadUInt32();


		// The house may not exist locally yet, so this waits until an object with that ID is
		// available and then hands it this sign through AssignSign.
		StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<BuyableHouse>(houseNetworkID, x =>
		{
			x.AssignSign(this);
		}));

	}

	public BuyableHouse GetBuyableHouse()
	{
		return house;
	}

	public MinimapIcon GetMinimapIcon()
	{
		return minimapIcon;
	}

	/// <summary>
	/// RequireComponent guarantees the interaction component exists, and this relies on Awake
	/// having cached it.
	/// </summary>
	public PlayerController GetDriverController()
	{
		return actionInteract.GetDriverController();
	}
}
