/*
 * Debug panel for network statistics, fed in two ways. Bytes in and out per second, ping, packet
 * totals and client transform-sync packet loss arrive as events from WobblyNetworkManager and the
 * master transform sync. These are attached in OnEnable and detached in OnDisable. Transform-sync
 * counts, server sent bytes and the counts of network objects, pending objects and pending
 * behaviours are polled from Update on two independent timers. Every writer leaves an unassigned
 * Text alone.
 */
using System;
using System.Linq;
using HawkNetworking;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UINetworkStatistics : UIElement
{
    /// <summary>
    /// Both intervals are in seconds of Time.time, so each polled group refreshes at most about ten
    /// times a second.
    /// </summary>
    private const float SyncIteratorCountInterval = 0.100f;
    private const float NetworkObjectCountInterval = 0.100f;

    [SerializeField]
    private Text inBytesPerSecondValueText;
    [SerializeField]
    private Text outBytesPerSecondValueText;
    [SerializeField]
    private Text pingValueText;
    [SerializeField]
    private Text transformSyncIteratorCountText;
    [SerializeField]
    private Text transformSyncPacketLossCountText;
    [SerializeField]
    private Text transformSyncServerSentBytesCountText;
    [SerializeField]
    private Text networkObjectCountText;
    [SerializeField]
    private Text pendNetworkObjectCountText;
    [SerializeField]
    private Text pendGameObjectCountText;
    [SerializeField]
    private Text packetsSentText;
    [SerializeField]
    private Text reliablePacketsSentText;
    [SerializeField]
    private Text unreliablePacketsSentText;

    /// <summary>
    /// Times of the last transform-sync and object-count refreshes; starting at zero, both first
    /// refresh once Time.time reaches 0.1 s.
    /// </summary>
    private float syncTime = 0;
    private float networkObjectCountTime = 0;

    protected override void OnEnable()
    {
        base.OnEnable();

        // Events are attached only if the manager exists at enable time. The packet-loss handler
        // also needs the sync component to exist then.
        if (WobblyNetworkManager.Instance)
        {
            WobblyNetworkManager.Instance.onInBytesPerSecondUpdated += OnInBytesPerSecondUpdated;
            WobblyNetworkManager.Instance.onOutBytesPerSecondUpdated += OnOutBytesPerSecondUpdated;
            WobblyNetworkManager.Instance.onPingUpdated += OnPingUpdated;
            WobblyNetworkManager.Instance.onPacketsTotalPerSecondUpdated += OnPacketsTotalPerSecondUpdated;

            HawkMasterTransformSync hawkMasterTransformSync = WobblyNetworkManager.Instance.GetHawkMasterTransformSync();
            if (hawkMasterTransformSync)
            {
                hawkMasterTransformSync.onClientPacketLostUpdated += OnClientTransformSyncPacketLossUpdated;
            }
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (WobblyNetworkManager.InstanceExists)
        {
            WobblyNetworkManager.Instance.onInBytesPerSecondUpdated -= OnInBytesPerSecondUpdated;
            WobblyNetworkManager.Instance.onOutBytesPerSecondUpdated -= OnOutBytesPerSecondUpdated;
            WobblyNetworkManager.Instance.onPingUpdated -= OnPingUpdated;
            WobblyNetworkManager.Instance.onPacketsTotalPerSecondUpdated -= OnPacketsTotalPerSecondUpdated;

            // The packet-loss handler is detached from whatever component
            // GetHawkMasterTransformSync returns now, which must be the one it was attached to.
            HawkMasterTransformSync hawkMasterTransformSync = WobblyNetworkManager.Instance.GetHawkMasterTransformSync();
            if (hawkMasterTransformSync)
            {
                hawkMasterTransformSync.onClientPacketLostUpdated -= OnClientTransformSyncPacketLossUpdated;
            }
        }
    }

    private void Update()
    {
        UpdateTransformSyncIteratorCount();
        UpdateNetworkObjectCount();
    }

    private void UpdateNetworkObjectCount()
    {
        HawkNetworkManager hawkNetworkMgr = HawkNetworkManager.DefaultInstance;
        // Both the manager and the interval check must pass; the three counts are cast to uint for
        // the writers.
        if (hawkNetworkMgr && Time.time - networkObjectCountTime >= NetworkObjectCountInterval)
        {
            networkObjectCountTime = Time.time;

            OnNetworkObjectCountUpdated((uint)hawkNetworkMgr.GetNetworkObjects().Count);
            OnPendNetworkObjectCountUpdated((uint)hawkNetworkMgr.GetPendNetworkObjects().Count);
            OnPendGameObjectCountUpdated((uint)hawkNetworkMgr.GetPendNetworkBehaviours().Count);
        }
    }

    private void UpdateTransformSyncIteratorCount()
    {
        if (WobblyNetworkManager.Instance.GetHawkMasterTransformSync() && Time.time - syncTime >= SyncIteratorCountInterval)
        {
            // The timestamp advances only while the sync component exists, so the panel refreshes
            // on the first frame it is back.
            syncTime = Time.time;

            HawkMasterTransformSync hawkMasterTransformSync = WobblyNetworkManager.Instance.GetHawkMasterTransformSync();
            if (hawkMasterTransformSync)
            {
                OnTransformSyncIteratorCount(hawkMasterTransformSync.GetSyncCount(), hawkMasterTransformSync.GetIteratorCount());
                OnTransformSyncServerSentBytesCountUpdated(hawkMasterTransformSync.GetServerSentBytes());
            }
        }
    }

    /// <summary>
    /// One event carries all three totals, which are split here into separate text fields.
    /// </summary>
    private void OnPacketsTotalPerSecondUpdated(ulong totalPackets, ulong reliablePackets, ulong unreliablePackets)
    {
        OnPacketsTotalUpdate(totalPackets);
        OnReliablePacketsTotalUpdate(reliablePackets);
        OnUnreliablePacketsTotalUpdate(unreliablePackets);
    }

    private void OnPacketsTotalUpdate(ulong packets)
    {
        if (packetsSentText)
        {
            packetsSentText.text = $"{packets}";
        }
    }

    private void OnReliablePacketsTotalUpdate(ulong packets)
    {
        if (reliablePacketsSentText)
        {
            reliablePacketsSentText.text = $"{packets}";
        }
    }

    private void OnUnreliablePacketsTotalUpdate(ulong packets)
    {
        if (unreliablePacketsSentText)
        {
            unreliablePacketsSentText.text = $"{packets}";
        }
    }

    private void OnTransformSyncServerSentBytesCountUpdated(int transformSyncServerSentBytesCount)
    {
        if (transformSyncServerSentBytesCountText)
        {
            transformSyncServerSentBytesCountText.text = $"{transformSyncServerSentBytesCount}";
        }
    }

    private void OnNetworkObjectCountUpdated(uint networkObjCount)
    {
        if (networkObjectCountText)
        {
            networkObjectCountText.text = $"{networkObjCount}";
        }
    }

    private void OnPendNetworkObjectCountUpdated(uint pendNetworkObjCount)
    {
        if (pendNetworkObjectCountText)
        {
            pendNetworkObjectCountText.text = $"{pendNetworkObjCount}";
        }
    }

    private void OnPendGameObjectCountUpdated(uint pendGameObjCount)
    {
        if (pendGameObjectCountText)
        {
            pendGameObjectCountText.text = $"{pendGameObjCount}";
        }
    }

    private void OnClientTransformSyncPacketLossUpdated(uint packetLoss, uint packetsCount)
    {
        if (transformSyncPacketLossCountText)
        {
            // Any loss turns the text red and none turns it green; it reads as lost over total,
            // for example "3 / 120".
            if (packetLoss > 0)
            {
                transformSyncPacketLossCountText.color = Color.red;
            }
            else
            {
                transformSyncPacketLossCountText.color = Color.green;
            }

            transformSyncPacketLossCountText.text = $"{packetLoss} / {packetsCount}";
        }
    }

    private void OnInBytesPerSecondUpdated(ulong bytes)
    {
        if (inBytesPerSecondValueText)
        {
            inBytesPerSecondValueText.text = $"{bytes}";
        }
    }

    private void OnOutBytesPerSecondUpdated(ulong bytes)
    {
        if (outBytesPerSecondValueText)
        {
            outBytesPerSecondValueText.text = $"{bytes}";
        }
    }

    private void OnPingUpdated(uint ping)
    {
        if (pingValueText)
        {
            pingValueText.text = $"{ping}";
        }
    }

    private void OnTransformSyncIteratorCount(int syncCount, int iteratorCount)
    {
        if (transformSyncIteratorCountText)
        {
            // Shown as sync count over iterator count, for example "5 / 40".
            transformSyncIteratorCountText.text = $"{syncCount} / {iteratorCount}";
        }
    }
}
