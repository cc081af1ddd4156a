/*
 * Keeps lists of the Food items and PlayerCharacters that are inside this object's trigger
 * colliders, on the server and on each client. Unity trigger callbacks feed a collider count for
 * each object. An object joins the lists on its first overlapping collider and leaves when its
 * last one exits or when it is destroyed. On the server every enter and exit is also sent to
 * clients as the object's network ID, and clients apply it once that networked object exists
 * locally. A newly started client asks the server for the full contents, and the server replies to
 * that client alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Base class that tracks specific items in the proxmity. Synced from the Server to Clients
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
public class NavigationArea : HawkNetworking.HawkNetworkBehaviour
{
  /// <summary>
  /// Contents as seen by subclasses; entries stay unique because the enter methods return early on
  /// a duplicate.
  /// </summary>
  protected List<Food> foods = new();
  protected List<PlayerCharacter> players = new();

  // Dictionary to track the count of items that the local detector collider has entered
  private Dictionary<Food, int> foodColliders = new();
  private Dictionary<PlayerCharacter, int> playerColliders = new();

  // -------
  // Networking
  // -------
  private byte RPC_CLIENT_ON_FOOD_ENTERED;
  private byte RPC_CLIENT_ON_FOOD_EXITED;

  private byte RPC_CLIENT_ON_PLAYER_ENTERED;
  private byte RPC_CLIENT_ON_PLAYER_EXITED;
  private byte RPC_SERVER_REQUEST;



  protected override void Awake()
  {
    base.Awake();
  }


  protected override void RegisterRPCs(HawkNetworkObject networkObject)
  {
    base.RegisterRPCs(networkObject);
    // Each RegisterRPC returns a byte id, and later SendRPC calls pass that id to select the
    // handler.
    RPC_CLIENT_ON_FOOD_ENTERED = networkObject.RegisterRPC(ClientOnFoodEntered);
    RPC_CLIENT_ON_FOOD_EXITED = networkObject.RegisterRPC(ClientOnFoodExited);

    RPC_CLIENT_ON_PLAYER_ENTERED = networkObject.RegisterRPC(ClientOnPlayerEntered);
    RPC_CLIENT_ON_PLAYER_EXITED = networkObject.RegisterRPC(ClientOnPlayerExited);
    RPC_SERVER_REQUEST = networkObject.RegisterRPC(ServerRequest);
  }


  protected override void NetworkStart(HawkNetworkObject networkObject)
  {
    base.NetworkStart(networkObject);

    // Clients start with empty lists, so they ask the server to resend everything already inside.
    if (!networkObject.IsServer())
    {
      networkObject.SendRPC(RPC_SERVER_REQUEST, RPCRecievers.Server);
    }
  }

  #region Server
  private void OnFoodEnteredArea(Food food)
  {
    if (foods.Contains(food))
      return;

    foodColliders.Add(food, 1);
    // This subscription removes food that is destroyed while inside without waiting for a trigger
    // exit, and OnFoodExitedArea unsubscribes again.
    food.onFoodDestroyed += OnFoodExitedArea;
    foods.Add(food);

    // Only the server broadcasts, so calls that arrive through the client RPC handlers are not
    // echoed back.
    if (networkObject.IsServer())
    {
      networkObject.SendRPC(RPC_CLIENT_ON_FOOD_ENTERED, RPCRecievers.Clients,
          food.GetNetworkObject().GetNetworkID()
      );
    }
  }

  private void OnFoodExitedArea(Food food)
  {
    if (!foods.Contains(food))
      return;

    foodColliders.Remove(food);
    food.onFoodDestroyed -= OnFoodExitedArea;
    foods.Remove(food);

    if (networkObject.IsServer())
    {
      networkObject.SendRPC(RPC_CLIENT_ON_FOOD_EXITED, RPCRecievers.Clients,
        food.GetNetworkObject().GetNetworkID()
      );
    }
  }

  // Players
  private void OnPlayerEnteredArea(PlayerCharacter playerCharacter)
  {
    if (players.Contains(playerCharacter))
      return;

    playerColliders.Add(playerCharacter, 1);
    playerCharacter.onPlayerDestroyed += OnPlayerExitedArea;
    players.Add(playerCharacter);
    if (networkObject.IsServer())
    {
      networkObject.SendRPC(RPC_CLIENT_ON_PLAYER_ENTERED, RPCRecievers.Clients, playerCharacter.networkObject.GetNetworkID());
    }
  }

  private void OnPlayerExitedArea(PlayerCharacter playerCharacter)
  {
    if (!players.Contains(playerCharacter))
      return;

    playerColliders.Remove(playerCharacter);
    playerCharacter.onPlayerDestroyed -= OnPlayerExitedArea;
    players.Remove(playerCharacter);
    if (networkObject.IsServer())
    {
      networkObject.SendRPC(RPC_CLIENT_ON_PLAYER_EXITED, RPCRecievers.Clients, playerCharacter.networkObject.GetNetworkID());
    }
  }

  protected virtual void OnTriggerEnter(Collider other)
  {
    // Nothing is tracked until the network object exists, because the enter and exit methods use
    // it to broadcast.
    if (networkObject == null)
      return;

    // Finds Food on the collider or its parent, so a food's child colliders count toward the same
    // object. A collider is checked for a PlayerCharacter only when it has no networked Food.
    Food foodItem = other.GetComponentElseParent<Food>();
    if (foodItem && foodItem.GetNetworkObject() != null)
    {
      // Worked example: a food with two colliders goes to a count of 1 through OnFoodEnteredArea
      // and then to 2. One exit drops it to 1, and the second exit drops it to 0, which removes
      // the food and its key.
      if (foodColliders.TryGetValue(foodItem, out int count))
      {
        foodColliders[foodItem] = count + 1;
      }
      else
      {
        OnFoodEnteredArea(foodItem);
      }
    }
    // player
    else
    {
      PlayerCharacter playerCharacter = other.GetComponentElseParent<PlayerCharacter>();
      if (playerCharacter && playerCharacter.networkObject != null)
      {
        if (playerColliders.TryGetValue(playerCharacter, out int count))
        {
          playerColliders[playerCharacter] = count + 1;
        }
        else
        {
          OnPlayerEnteredArea(playerCharacter);
        }
      }
    }
  }

  protected virtual void OnTriggerExit(Collider other)
  {
    if (networkObject == null)
      return;

    Food foodItem = other.GetComponentElseParent<Food>();
    if (foodItem && foodItem.GetNetworkObject() != null)
    {
      if (foodColliders.TryGetValue(foodItem, out int count))
      {
        // A collider of an object with no recorded count is ignored. At zero, the exit method
        // removes the key entirely.
        foodColliders[foodItem] = --count;
        if (count <= 0)
        {
          OnFoodExitedArea(foodItem);
        }
      }
    }
    // player
    else
    {
      PlayerCharacter playerCharacter = other.GetComponentElseParent<PlayerCharacter>();
      if (playerCharacter && playerCharacter.networkObject != null)
      {
        if (playerColliders.TryGetValue(playerCharacter, out int count))
        {
          playerColliders[playerCharacter] = --count;
          if (count <= 0)
          {
            OnPlayerExitedArea(playerCharacter);
          }
        }
      }
    }
  }
  #endregion

  #region CLIENT


  private void ClientOnFoodEntered(HawkNetReader reader, HawkRPCInfo info)
  {
    if (networkObject.IsServer())
      return;

    uint networkID = reader.ReadUInt32();
    // The object with this ID may not be spawned on this client yet, so the coroutine waits for it
    // before running the callback.
    StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkID, (x) =>
    {
      Food food = x.GetComponent<Food>();
      if (food)
      {
        OnFoodEnteredArea(food);
      }
    }));

    // Prunes destroyed foods straight away; this runs before the coroutine callback, not after it.
    foods.RemoveAll(x => !x);
  }

  private void ClientOnFoodExited(HawkNetReader reader, HawkRPCInfo info)
  {
    if (networkObject.IsServer())
      return;

    uint networkID = reader.ReadUInt32();
    StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkID, (x) =>
    {
      if (x)
      {
        Food food = x.GetComponent<Food>();
        if (food)
          OnFoodExitedArea(food);
      }
    }));


    foods.RemoveAll(x => !x);
  }



  private void ClientOnPlayerEntered(HawkNetReader reader, HawkRPCInfo info)
  {
    if (networkObject.IsServer())
      return;

    uint networkID = reader.ReadUInt32();
    StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerCharacter>(networkID, (x) =>
    {
      OnPlayerEnteredArea(x);
    }));

    players.RemoveAll(x => !x);
  }

  private void ClientOnPlayerExited(HawkNetReader reader, HawkRPCInfo info)
  {
    if (networkObject.IsServer())
      return;

    uint networkID = reader.ReadUInt32();
    StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerCharacter>(networkID, (x) =>
    {
      OnPlayerExitedArea(x);
    }));

    players.RemoveAll(x => !x);
  }

  #endregion


  #region Server

  private void ServerRequest(HawkNetReader reader, HawkRPCInfo info)
  {
    if (!networkObject.IsServer())
      return;

    // Replays each current food and player to the requesting client only, with the same entered
    // RPCs used for live updates, and skips destroyed entries.
    foreach (Food food in foods)
    {
      if (food)
      {
        networkObject.SendRPC(
            RPC_CLIENT_ON_FOOD_ENTERED,
            info.sender,
            food.GetNetworkObject().GetNetworkID()
        );
      }
    }
    foreach (PlayerCharacter playerCharacter in players)
    {
      if (playerCharacter)
      {
        networkObject.SendRPC(RPC_CLIENT_ON_PLAYER_ENTERED, info.sender, playerCharacter.networkObject.GetNetworkID());
      }
    }
  }
  #endregion
}
