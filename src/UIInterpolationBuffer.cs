/*
 * Debug panel that polls the master transform sync's interpolation buffer every tenth of a second
 * of game time. It shows the buffer's minimum, maximum, initial fill and current count as text.
 * Each step quietly stops when the network manager, the sync component or the buffer is missing,
 * and each unassigned Text is skipped.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UIInterpolationBuffer : UIElement
{
    [SerializeField]
    private Text bufferMinValue;
    [SerializeField]
    private Text bufferMaxValue;
    [SerializeField]
    private Text bufferInitalFillValue;
    [SerializeField]
    private Text bufferCountValue;

    /// <summary>
    /// Time.time of the last refresh.
    /// </summary>
    private float time = 0;

    private void Update()
    {
        UpdateBufferValues();
    }

    private void UpdateBufferValues()
    {
        if (!WobblyNetworkManager.Instance)
        {
            return;
        }

        // Checked every frame, but the 0.1 s gate limits refreshes to about ten per second.
        if (Time.time - time >= 0.1f)
        {
            time = Time.time;

            HawkMasterTransformSync hawkMasterTransformSync = WobblyNetworkManager.Instance.GetHawkMasterTransformSync();
            if (hawkMasterTransformSync)
            {
                InterpolationBuffer<WorldTransformsSyncMessage> interpolationBuffer = hawkMasterTransformSync.GetInterpolationBuffer();
                if (interpolationBuffer != null)
                {
                    OnBufferMinValueUpdated(interpolationBuffer.GetMinBuffer());
                    OnBufferMaxValueUpdated(interpolationBuffer.GetMaxBuffer());
                    OnBufferInitalFillUpdated(interpolationBuffer.GetInitalFill());
                    // Count is cast to uint so it can use the same uint writers.
                    OnBufferCountUpdated((uint)interpolationBuffer.Count);
                }
            }
        }
    }

    private void OnBufferMinValueUpdated(uint value)
    {
        if (bufferMinValue)
        {
            bufferMinValue.text = $"{value}";
        }
    }

    private void OnBufferMaxValueUpdated(uint value)
    {
        if (bufferMaxValue)
        {
            bufferMaxValue.text = $"{value}";
        }
    }

    private void OnBufferInitalFillUpdated(uint value)
    {
        if (bufferInitalFillValue)
        {
            bufferInitalFillValue.text = $"{value}";
        }
    }

    private void OnBufferCountUpdated(uint value)
    {
        if (bufferCountValue)
        {
            bufferCountValue.text = $"{value}";
        }
    }
}
