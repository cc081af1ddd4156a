/*
 * Turns money bags dropped into a deposit trigger into money for the player credited with them,
 * and tells players who walk into the trigger to show their money display. The trigger listener is
 * added in NetworkStart and does work only on the server. A bag whose type matches the accepted
 * flags updates its owner's employment money and calls OnCashedIn and onMoneyBagDeposited. It is
 * then destroyed on the network and hidden, and an RPC makes the owner's client play the money
 * sound. Subclasses can react through OnMoneyBagSuccessfullyDeposited, which runs last.
 */
#region

using System;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

#endregion

[DisallowMultipleComponent]
public class Bank : StaticObject
{
    /// <summary>
    /// RPC ids assigned in RegisterRPCs; every send below relies on them.
    /// </summary>
    private byte RPC_CLIENT_ENTER_BANK;
    private byte RPC_CLIENT_MONEY_DEPOSITED;

    [SerializeField]
    private ColliderTriggerEvent moneyDepositEvent;

    [SerializeField]
    [EnumFlag]
    private MoneyType acceptedMoneyTypes;

    [SerializeField]
    [EventRef]
    private string moneySound = "event:/UI/UI_Add_Money_1";

    /// <summary>
    /// Raised on the server after the bag has paid out and before its network object is destroyed.
    /// </summary>
    public Action<MoneyBag> onMoneyBagDeposited;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ENTER_BANK = networkObject.RegisterRPC(ClientEnterBank);
        RPC_CLIENT_MONEY_DEPOSITED = networkObject.RegisterRPC(ClientMoneyDeposited);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (moneyDepositEvent)
        {
            // Without a deposit trigger assigned, the bank never receives bags or players.
            moneyDepositEvent.onTriggerEnter.AddListener(OnObjectDespositEnter);
        }
    }

    private void OnObjectDespositEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // A collider belonging to a money bag takes the deposit path; any other collider is
        // checked for a player body instead.
        var moneyBag = collider.GetComponentElseParent<MoneyBag>();
        if (moneyBag)
        {
            OnMoneyBagDesposit(moneyBag);
        }
        else
        {
            var playerBody = collider.GetComponentElseParent<PlayerBody>();
            if (!playerBody)
            {
                return;
            }

            var playerCharacter = playerBody.GetPlayerCharacter();
            if (!playerCharacter)
            {
                return;
            }

            var playerController = playerCharacter.GetPlayerController();

            if (playerController && networkObject != null && networkObject.IsServer())
            {
                // Sent only to the client that owns the player controller, with the controller's
                // network id so that client can match it to its own local player.
                networkObject.SendRPC(RPC_CLIENT_ENTER_BANK, playerController.networkObject.GetOwner(),
                    playerController.networkObject.GetNetworkID());
            }
        }
    }

    private void OnMoneyBagDesposit(MoneyBag moneyBag)
    {
        if (!networkObject.IsServer() || !moneyBag)
        {
            return;
        }

        var moneyType = moneyBag.GetMoneyType();

        // Example: accepted flags A|B and a bag of type C give 0, so the bag is left where it is.
        if ((acceptedMoneyTypes & moneyType) == 0)
        {
            return;
        }

        var controller = moneyBag.GetMoneyOwnerPlayerController();

        // Bags with no owning controller are left untouched, since there is nobody to credit.
        if (!controller)
        {
            return;
        }

        var moneyNetworkObject = moneyBag.GetNetworkObject();
        // Crediting happens only when the bag has a network object; without one nothing changes.
        if (moneyNetworkObject != null)
        {
            var playerControllerEmployment = controller.GetPlayerControllerEmployment();
            if (playerControllerEmployment)
            {
                playerControllerEmployment.UpdateMoney(moneyBag.GetMoney());
            }

            moneyBag.OnCashedIn(controller);
            onMoneyBagDeposited?.Invoke(moneyBag);

            moneyNetworkObject.Destroy();
            // Hides the bag at once, in addition to the network destroy above.
            moneyBag.gameObject.SetActive(false);

            networkObject.SendRPC(RPC_CLIENT_MONEY_DEPOSITED, controller.networkObject.GetOwner());
            OnMoneyBagSuccessfullyDeposited(moneyBag);
        }
    }

    protected virtual void OnMoneyBagSuccessfullyDeposited(MoneyBag moneyBag)
    {
    }

    private void ClientMoneyDeposited(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(moneySound))
        {
            // Runs on the owner's client, since the server targets this RPC there.
            RuntimeManager.PlayOneShot(moneySound);
        }
    }

    private void ClientEnterBank(HawkNetReader reader, HawkRPCInfo info)
    {
        var playerControllerID = reader.ReadUInt32();
        var networkController = GameInstance.Instance.GetPlayerControllerByNetworkID(playerControllerID);

        // The lookup may return a remote controller; only the local one opens its UI, and any
        // missing UI layer ends the chain quietly.
        if (networkController && networkController.IsLocal())
        {
            var playerBasedUI = networkController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                var gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if (gameplayCanvas)
                {
                    var genericCanvas = gameplayCanvas.GetGenericCanvas();
                    if (genericCanvas)
                    {
                        genericCanvas.ShowMoney();
                    }
                }
            }
        }
    }

    public ColliderTriggerEvent GetMoneyDepositTrigger()
    {
        return moneyDepositEvent;
    }
}
