/*
 * Plays kid chatter and applause clips in sync across peers. On the server, a coroutine started
 * from NetworkStart waits for a quiet spell and then picks a random hint, while other components
 * call ServerPlayApplause. In both cases the server only picks a random array index and broadcasts
 * it as a byte to all peers. Each peer plays that entry and records the time in lastDialogTime,
 * which the server's quiet-spell check reads.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

public class DressAsClownKidsRandomTalking : HawkNetworkSubBehaviour
{
    #region Fields

    // Constants
    private const float HintTime = 13f;

    // NetworkBehaviour
    private byte RPC_CLIENT_PLAY_HINT;
    private byte RPC_CLINET_PLAY_APPLAUSE;

    // Serialized Fields
    [SerializeField] private DressAsClownKidsRandomTalkingData[] hintsData;
    [SerializeField] private DressAsClownKidsRandomApplauseData[] applauseData;

    // Variables
    private float lastDialogTime;

    #endregion

    #region NetworkBehaviour Methods

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_HINT = networkObject.RegisterRPC(ClientPlayHint);
        RPC_CLINET_PLAY_APPLAUSE = networkObject.RegisterRPC(ClientPlayApplause);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            StartCoroutine(ServerUpdate());
        }
    }

    #endregion

    #region Server Methods

    /// <summary>
    /// Polls every frame, so a hint fires once 13 seconds pass without any hint or applause, since
    /// both reset lastDialogTime.
    /// </summary>
    private IEnumerator ServerUpdate()
    {
        while (true)
        {
            // Yielding first means the check starts on the next frame and then runs once per
            // frame. With lastDialogTime at its default of 0, the first hint comes when Time.time
            // reaches 13.
            yield return null;

            // lastDialogTime is only set on receipt of an RPC; if the RPC does not reach the
            // server itself, this fires again each frame.
            if ((Time.time - lastDialogTime) >= HintTime)
            {
                ServerPlayHint();
            }
        }
    }

    public void ServerPlayHint()
    {
        if (networkObject == null || !networkObject.IsServer()) return;
        if (hintsData == null || hintsData.Length == 0) return;

        // Random.Range with int bounds excludes the maximum, so with 3 entries the index is 0, 1
        // or 2.
        System.Byte index = (System.Byte)Random.Range(0, hintsData.Length);
        networkObject.SendRPC(RPC_CLIENT_PLAY_HINT, RPCRecievers.All, index);
    }

    public void ServerPlayApplause()
    {
        if (networkObject == null || !networkObject.IsServer()) return;
        if (applauseData == null || applauseData.Length == 0) return;

        System.Byte index = (System.Byte)Random.Range(0, applauseData.Length);
        networkObject.SendRPC(RPC_CLINET_PLAY_APPLAUSE, RPCRecievers.All, index);
    }

    #endregion

    #region Client Methods

    private void ClientPlayHint(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost) return;

        System.Byte index = reader.ReadByte();
        // The byte comes off the wire, so it is bounds-checked before use. Only a clip that
        // actually plays resets the quiet timer.
        if (hintsData != null && hintsData.Length > index)
        {
            hintsData[index].Play();
            lastDialogTime = Time.time;
        }
    }

    private void ClientPlayApplause(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost) return;

        System.Byte index = reader.ReadByte();
        if (applauseData != null && applauseData.Length > index)
        {
            applauseData[index].Play();
            lastDialogTime = Time.time;
        }
    }


    #endregion
}
