/*
 * A networked single digit dial that holds 0 to 9, which only the server steps forward or back
 * with wrap-around and then mirrors to other peers by RPC. Each peer shows the digit on a label
 * and compares it against the serialized code.
 */
using HawkNetworking;
using TMPro;
using UnityEngine;

public class ObservatoryMachine : HawkNetworkBehaviour
{
    private const int MIN = 0;
    private const int MAX = 9;

    private byte RPC_CLIENT_SET_NUMBER;

    [SerializeField]
    private TextMeshPro text = null;
    [SerializeField]
    private ObservatoryColor color = default;

    [SerializeField]
    private sbyte realCode = 0;

    private sbyte number = default;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_NUMBER = networkObject.RegisterRPC(ClientSetNumber);
    }

    public void Next()
    {
        if (networkObject is null || !networkObject.IsServer()) return;

        // Wraps upward, so 9 + 1 = 10 exceeds MAX and becomes 0.
        sbyte number = (sbyte)(this.number + 1);
        if (number > MAX) number = MIN;
        SetNumber(number);
    }

    public void Previous()
    {
        if (networkObject is null || !networkObject.IsServer()) return;

        // Wraps downward, so 0 - 1 = -1 is below MIN and becomes 9.
        sbyte number = (sbyte)(this.number - 1);
        if (number < MIN) number = MAX;
        SetNumber(number);
    }

    private void ClientSetNumber(HawkNetReader reader, HawkRPCInfo info)
    {
        sbyte number = reader.ReadSByte();
        SetNumber_Internal(number);
    }

    public void SetNumber(sbyte number)
    {
        if (networkObject is null || !networkObject.IsServer()) return;
        // Send to the others first and then apply locally, so every peer runs SetNumber_Internal
        // exactly once.
        networkObject.SendRPC(RPC_CLIENT_SET_NUMBER, true, RPCRecievers.Others, number);
        SetNumber_Internal(number);
    }
    private void SetNumber_Internal(sbyte number)
    {
        // The clamp keeps the stored digit within 0 to 9, so a received 12 is stored as 9.
        this.number = (sbyte)Mathf.Clamp(number, MIN, MAX);
        if (text)
        {
            text.text = number.ToString();
        }
    }

    public sbyte GetNumber()
    {
        return number;
    }

    public bool IsCorrect()
    {
        // A realCode outside 0 to 9 can never match, because the stored digit is clamped.
        return this.number == realCode;
    }
}
