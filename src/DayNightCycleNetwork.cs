/*
 * Replicates the cycle's angle and day number from server to clients. The server samples the
 * DayNightCycle every 0.2 seconds, serializes the packet on a thread and sends it unreliably to
 * other peers. Clients store the last packet and ease their local angle toward it each frame
 * through UpdateTimeOfDay. Setup depends on the cycle's network start and RPC registration
 * callbacks, which are subscribed in Awake.
 */
using UnityEngine;
using System;
using HawkNetworking;

/// <summary>
/// Field order in Serialize and Deserialize must match: float angle, then int day.
/// </summary>
internal struct DayNightCyclePacket : IHawkMessage
{
    public float timeOfDay;
    public int dayNum;

    public void Deserialize(HawkNetReader reader)
    {
        timeOfDay = reader.ReadSingle();
        dayNum = reader.ReadInt32();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(timeOfDay);
        writer.Write(dayNum);
    }
}

public class DayNightCycleNetwork : MonoBehaviour
{
	private const float NetworkUpdateInterval = 0.2f;

	private byte RPC_CLIENT_INFORMATION_UPDATE;
	private DayNightCycle dayNightCycle;
	private float time;
    private DayNightCyclePacket dayNightCyclePacket;
	private HawkNetworkObject networkObject;
	private OnThreadSerialized onThreadSerialized;

	private void Awake()
	{
		dayNightCycle = GetComponent<DayNightCycle>();
		dayNightCycle.networkStart.AddCallback(NetworkStart);
		dayNightCycle.registerRPCs.AddCallback(RegisterRPCs);

		onThreadSerialized = OnThreadSerializedCallback;
    }

	private void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;
    }

	private void RegisterRPCs(HawkNetworkObject networkObject)
	{
        RPC_CLIENT_INFORMATION_UPDATE = networkObject.RegisterRPC(ClientInformationUpdate);
    }

	private void Update()
	{
        // Nothing runs until NetworkStart has supplied the network object.
        if (!dayNightCycle || !dayNightCycle.enabled || networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            if ((Time.time - time) >= NetworkUpdateInterval)
            {
                time = Time.time;
                dayNightCyclePacket.dayNum = dayNightCycle.GetDayNum();
                dayNightCyclePacket.timeOfDay = dayNightCycle.GetTimeOfDay();
                // The callback is cached in Awake and reused for each send.
                dayNightCyclePacket.SerializeThread(onThreadSerialized, true);
            }
        }
        else
        {
            // Client updates time offset locally
            float timeOfDay = Mathf.LerpAngle(dayNightCycle.GetTimeOfDay(), dayNightCyclePacket.timeOfDay, Time.deltaTime);
            // LerpAngle takes the short way across 0/360, for example easing from 359 toward 1
            // goes upward through 360. The clamp then keeps the result within 0 to 360.
            timeOfDay = HawkMathUtils.Clamp0360(timeOfDay);
            dayNightCycle.UpdateTimeOfDay(timeOfDay);
        }
    }

	private void OnThreadSerializedCallback(ArraySegment<byte> data)
	{
		networkObject.SendRPCUnreliable(RPC_CLIENT_INFORMATION_UPDATE, RPCRecievers.Others, data);
    }

    public void ClientInformationUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only the day number is applied immediately; the angle is eased toward in Update.
        dayNightCyclePacket = reader.ReadBytesAndSize().Deserialize<DayNightCyclePacket>();
        if (dayNightCycle)
        {
            dayNightCycle.SetDayNum(dayNightCyclePacket.dayNum);
        }
    }
}
