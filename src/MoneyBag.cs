/*
 * Holds a money amount on a grabbable networked object and keeps it in sync from server to
 * clients, showing it as "$N" on an optional text label. On network start the server picks the
 * override asset's amount when one is assigned, otherwise the serialized amount, and passes it
 * through SetMoney unless it is zero. SetMoney updates the server's own copy and sends the value
 * by RPC. Clients apply it in ClientMoneyBagValueSet only when the host sent it. While the label
 * exists, a coroutine moves it to follow the bag every frame.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
[RequireComponent(typeof(GrabStat))]
public class MoneyBag : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_MONEY_BAG_VALUE_SET;

	public delegate void OnMoneyBagCashedInCallback(PlayerController playerController, MoneyBag moneyBag);

    public OnMoneyBagCashedInCallback onMoneyBagCashedIn;

    [SerializeField]
    private int money;

    [SerializeField]
    private RewardMoneyData moneyOverride;

    [SerializeField]
    private TextMeshPro text;

    [SerializeField]
    private MoneyType moneyType;

    private Vector3 offset;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (text)
        {
            // The world-space offset is captured once. UpdateText re-adds it to the bag's
            // position, so the label follows the bag's movement but not its rotation. A label 1
            // unit above the bag stays 1 unit above in world space while the bag tumbles.
            offset = text.transform.position - transform.position;
            StartCoroutine(UpdateText());
        }
        if (networkObject.IsServer())
        {
            // The override takes precedence over the serialized field. A zero amount sends
            // nothing, so clients keep their serialized value and their label text.
            if (!moneyOverride)
            {
                if (money != 0)
                {
                    SetMoney(money);
                }
            }
            else if (moneyOverride.GetMoney() != 0)
            {
                SetMoney(moneyOverride.GetMoney());
            }
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // SetMoney sends using whatever id this field holds, so it relies on this registration
        // having already run.
        RPC_CLIENT_MONEY_BAG_VALUE_SET = networkObject.RegisterRPC(ClientMoneyBagValueSet);
    }

    private IEnumerator UpdateText()
    {
        Transform textTransform = text.transform;
        while (true)
        {
            // The loop waits one frame before each move and only ends when the component's
            // coroutines stop.
            yield return null;
            textTransform.position = transform.position + offset;
        }
    }

    public void OnCashedIn(PlayerController playerController)
    {
        // The null-conditional makes cashing in with no listener a no-op.
        onMoneyBagCashedIn?.Invoke(playerController, this);
    }

    public void SetMoney(int money)
    {
        // This does nothing on clients and before the network object exists. Clients change the
        // value only through the RPC handler.
        if (networkObject != null && networkObject.IsServer())
        {
            // The server applies the value locally first because its own RPC handler returns early
            // on the server.
            SetMoney_Internal(money);
            networkObject.SendRPC(RPC_CLIENT_MONEY_BAG_VALUE_SET, true, (RPCRecievers)7, money);
        }
    }

    private void SetMoney_Internal(int money)
    {
        this.money = money;
        if (text)
        {
            // For example, 250 shows "$250" and -150 shows "$-150". With no label, only the field
            // changes.
            text.text = "$" + money;
        }
    }

    public void SetMoneyType(MoneyType moneyType)
    {
        this.moneyType = moneyType;
    }

    public int GetMoney()
    {
        return money;
    }

    /// <summary>
    /// Whenever an override asset is assigned, this returns the asset's amount even if SetMoney
    /// later changed the field. GetMoney returns the current field.
    /// </summary>
    public int GetMoneyRaw()
    {
        if (moneyOverride)
        {
            return moneyOverride.GetMoney();
        }
        return GetMoney();
    }

    public MoneyType GetMoneyType()
    {
        return moneyType;
    }

    public bool HasMoneyType(MoneyType moneyType)
    {
        // Money types are compared as bit flags. The result is true when the two values share any
        // set bit.
        return (moneyType & this.moneyType) != 0;
    }

    public HawkNetworkObject GetNetworkObject()
    {
        return networkObject;
    }

    public PlayerController GetMoneyOwnerPlayerController()
	{
		// A missing GrabStat returns null here, even if DynamicObject would have a last grabber.
		GrabStat grabStat = GetComponent<GrabStat>();
		if (!grabStat)
		{
			return null;
		}
		PlayerCharacter firstGrabber = grabStat.GetFirstGrabber();
		if (firstGrabber)
		{
			return firstGrabber.GetPlayerController();
		}
        // Used only when GrabStat reports no first grabber.
        DynamicObject dynamicObject = GetComponent<DynamicObject>();
        if(dynamicObject)
        {
            return dynamicObject.GetLastGrabber();
        }
		return null;
    }

    private void ClientMoneyBagValueSet(HawkNetReader reader, HawkRPCInfo info)
    {
        // Values from any sender other than the host are dropped.
        if (!info.sender.IsHost)
        {
            return;
        }

        // Already set on the server, we don't need to do anything
        if (networkObject.IsServer())
        {
            return;
        }

        // Reads the int written as the RPC argument in SetMoney.
        SetMoney_Internal(reader.ReadInt32());
    }
}
