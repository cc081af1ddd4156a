/*
 * Runs a networked shop that spawns a chosen catalog prop at a spawn point. A local player
 * entering through ActionEnterExitInteract gets the prop shop canvas, and exiting hides it.
 * Purchase sends the player's network ID and the item's catalog index to the server, then leaves
 * the shop. The server checks the sender owns that player, spawns the prop directly or through the
 * limit spawner, and on a successful spawn tells the buyer, who only then deducts the item's cost
 * locally. If the limit spawner refuses, the buyer gets a failure RPC and a prompt instead.
 */
using System;
using UnityEngine;

// A shop to spawn random props for a cost 
[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class PropShop : HawkNetworking.HawkNetworkBehaviour
{
    [SerializeField]
    private ShopPropCatalog propCatalog;

    [SerializeField]
    private Transform propSpawnPoint;

    [SerializeField]
    private DynamicObjectLimitSpawner limitSpawner;

    /// <summary>
    /// When true, the server calls ServerSpawn even if IsSpawnable reports the limit reached, so
    /// the unsuccessful RPC is never sent in that case.
    /// </summary>
    [SerializeField]
    private bool limitSpawnerDespawnOld = true; // If propshop requests a spawn via limit spawner when there is no new objects available to  spawn (ie limit reached), should it be allowed to despawn old props to make way for new?

    private ActionEnterExitInteract actionEnterExit;

    /// <summary>
    /// IDs returned by RegisterRPC in RegisterRPCs; SendRPC passes them so the receiving peer runs
    /// the matching handler.
    /// </summary>
    byte RPC_SERVER_PURCHASE;
    byte RPC_CLIENT_PURCHASE_SUCCESSFUL;
    byte RPC_CLIENT_PURCHASE_UNSUCCESSFUL;

    protected override void Awake()
    {
        base.Awake();

        actionEnterExit = GetComponent<ActionEnterExitInteract>();
        if (actionEnterExit)
        {
            actionEnterExit.onPlayerEntered += OnPlayerEntered;
            actionEnterExit.onPlayerExited += OnPlayerExited;
        }
    }

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_PURCHASE = networkObject.RegisterRPC(ServerPurchase);
        RPC_CLIENT_PURCHASE_SUCCESSFUL = networkObject.RegisterRPC(ClientPurchaseSuccessful);
        RPC_CLIENT_PURCHASE_UNSUCCESSFUL = networkObject.RegisterRPC(ClientPurchaseUnsuccessful);
    }

    /// <summary>
    /// Only the local player's own UI is touched; remote players entering this shop change nothing
    /// on this machine.
    /// </summary>
    private void OnPlayerEntered(PlayerController playerController)
    {
        // Show shop UI
        if (playerController && playerController.IsLocal())
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedGameplayCanvas uiGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if (uiGameplayCanvas)
                {
                    UIPlayerBasedGameplayShopCanvas shopCanvas = uiGameplayCanvas.GetShopCanvas();
                    if (shopCanvas)
                    {
                        shopCanvas.ShowPropShopCanvas(this);
                    }
                }
            }
        }
    }

    private void OnPlayerExited(PlayerController playerController)
    {
        // Hide shop UI
        if (playerController && playerController.IsLocal())
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedGameplayCanvas uiGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if (uiGameplayCanvas)
                {
                    UIPlayerBasedGameplayShopCanvas shopCanvas = uiGameplayCanvas.GetShopCanvas();
                    if (shopCanvas)
                    {
                        shopCanvas.HidePropShopCanvas();
                    }
                }
            }
        }
    }

    public void ExitShop(PlayerController playerController)
    {
        // Exiting shop
        if (actionEnterExit)
        {
            actionEnterExit.RequestExit(playerController);
        }
    }

    /// <summary>
    /// Money is not touched here; it is deducted only when ClientPurchaseSuccessful arrives from
    /// the host.
    /// </summary>
    public void Purchase(PlayerController playerController, ShopPropItem propItem)
    {
        // No invalid player controller or item
        if (!playerController || !propItem || !propCatalog)
            return;

        // Only a non-negative index is sent, so an item that isn't in this shop's catalog sends
        // nothing but still exits the shop below.
        int propItemIndex = propCatalog.GetPropItemIndex(propItem);
        if (propItemIndex >= 0)
        {
            // Send to server to validate and send back result of purchase
            networkObject.SendRPC(RPC_SERVER_PURCHASE, HawkNetworking.RPCRecievers.Server, playerController.networkObject.GetNetworkID(), propItemIndex);
        }

        // Return back to normal mode
        ExitShop(playerController);
    }

    // Client wants to purchase this item
    private void ServerPurchase(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
            return;

        // Grab player controller doing tis
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // The sender must own the player controller it names, so a client cannot buy on behalf of
        // another player; the index is read only after this passes.
        if (playerController && playerController.networkObject.GetOwner() == info.sender)
        {
            int propItemIndex = reader.ReadInt32();
            if (propItemIndex >= 0 && propCatalog)
            {
                ShopPropItem[] propItems = propCatalog.GetPropItems();
                // Upper bound check: with 3 catalog items, index 2 passes while index 3 fails
                // since 3 > 3 is false.
                if (propItems.Length > propItemIndex)
                {
                    ShopPropItem propItem = propItems[propItemIndex];
                    if (propItem)
                    {
                        GameObject propPrefab = propItem.propPrefab;
                        if (propPrefab && propSpawnPoint)
                        {
                            // Spawn the item, for any players
                            Action<HawkNetworking.HawkNetworkBehaviour> spawnCallback = (HawkNetworking.HawkNetworkBehaviour x) =>
                            {
                                // Only send success when spawned
                                if (x)
                                {
                                    // Sent only to the buying client, echoing the index so it can
                                    // look up the cost in its own catalog.
                                    networkObject.SendRPC(RPC_CLIENT_PURCHASE_SUCCESSFUL, info.sender, playerController.networkObject.GetNetworkID(), propItemIndex);
                                }
                            };

                            // Spawn with spawn limiters if asked for
                            if (limitSpawner)
                            {
                                // Example: limit reached so IsSpawnable is false; with
                                // limitSpawnerDespawnOld true the spawn is still requested, with
                                // it false the buyer gets the failure RPC.
                                if (limitSpawner.IsSpawnable() || limitSpawnerDespawnOld)
                                {
                                    limitSpawner.ServerSpawn(propPrefab, spawnCallback, propSpawnPoint.position, propSpawnPoint.rotation,
                                        null, true, false, false, true);
                                }
                                else
                                {
                                    // Not spawnable due to limit count, inform cleint
                                    networkObject.SendRPC(RPC_CLIENT_PURCHASE_UNSUCCESSFUL, info.sender, playerController.networkObject.GetNetworkID());
                                }
                            }
                            else
                            {
                                // Otherwise no limit
                                NetworkPrefab.SpawnNetworkPrefab(propPrefab, spawnCallback, propSpawnPoint.position, propSpawnPoint.rotation);
                            }
                        }
                    }
                }
            }
        }
    }

    // Server has validated a purchase
    private void ClientPurchaseSuccessful(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // The ID is read before the host check, keeping the read order matching the sender's write
        // order.
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (playerController && info.sender.IsHost)
        {
            // Only the host's message is accepted here, so clients cannot trigger each other's
            // deductions.
            int propItemIndex = reader.ReadInt32();
            if (propItemIndex >= 0 && propCatalog)
            {
                ShopPropItem[] propItems = propCatalog.GetPropItems();
                if (propItems.Length > propItemIndex)
                {
                    ShopPropItem propItem = propItems[propItemIndex];
                    if (propItem)
                    {
                        // Deduct money for prop item
                        PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
                        if (playerControllerEmployment)
                        {
                            // Cost comes from this peer's own catalog entry at the echoed index,
                            // not from the network message.
                            playerControllerEmployment.UpdateMoney(-propItem.cost);
                        }
                    }
                }
            }
        }
    }

    private void ClientPurchaseUnsuccessful(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // Rejected before reading anything when the message did not come from the host.
        if (!info.sender.IsHost)
            return;

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // Only the local player sees the prompt, since the prompt belongs to that player's own UI.
        if (playerController && playerController.IsLocal())
        {
            PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
            if (playerControllerUI)
            {
                playerControllerUI.Prompt("Spawn limit reached", "This object has been spawned too many times.",
                    new PromptButtonAction("Ok")
                );
            }
        }
    }

    public ShopPropCatalog GetPropCatalog()
    {
        return propCatalog;
    }

    void OnDrawGizmos()
    {
        Gizmos.color = Color.magenta;
        if (propSpawnPoint)
        {
            // Draws a unit wire cube at the spawn point so the prop spawn location is visible in
            // the editor.
            Gizmos.DrawWireCube(propSpawnPoint.transform.position, Vector3.one);
        }
    }
}
