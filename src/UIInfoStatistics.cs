/*
 * Debug overlay that shows frame rate, memory, traffic count, dynamic-resolution state and
 * rendering-thread settings as text. Resolution scale and CPU-bound state come from
 * DynamicResolutionManager events. These are subscribed in OnEnable, with the current values
 * written straight away, and unsubscribed in OnDisable. Everything else is polled from Update
 * about once a second. Each field writer skips a Text that isn't assigned.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;

public class UIInfoStatistics : UIElement
{
    [SerializeField]
    private Text trafficCountTextValue;

    [SerializeField] private Text fpsCountTextValue;

    [SerializeField] private Text heapMemoryAllocTotalTextValue;

    [SerializeField] private Text cpuBoundTextValue;

    [SerializeField] private Text resolutionScaleTextValue;
    
    [SerializeField] private Text graphicsMultiThreadedTextValue;
    
    [SerializeField] private Text renderingThreadingModeTextValue;
    /// <summary>
    /// Time.time of the last refresh; because it starts at zero, the first refresh happens once one
    /// second of game time has passed.
    /// </summary>
    private float time = 0;
    /// <summary>
    /// Smoothed frame duration in seconds, used for the FPS figure.
    /// </summary>
    private float deltaTime = 0.0f;

    protected override void OnEnable()
    {
        base.OnEnable();

        // Handlers are attached only if the manager exists when the panel is enabled.
        if (DynamicResolutionManager.Instance)
        {
            DynamicResolutionManager.Instance.onCPUBoundChanged += OnCPUBoundUpdated;
            DynamicResolutionManager.Instance.onResolutionScaleChanged += OnResolutionScaleChanged;

            OnCPUBoundUpdated(DynamicResolutionManager.Instance.IsCPUBound());
            OnResolutionScaleChanged(DynamicResolutionManager.Instance.GetCurrentResolutionScale());
        }

        UpdateMultithreadRendering();
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (DynamicResolutionManager.InstanceExists)
        {
            DynamicResolutionManager.Instance.onCPUBoundChanged -= OnCPUBoundUpdated;
            DynamicResolutionManager.Instance.onResolutionScaleChanged -= OnResolutionScaleChanged;
        }
    }

    private void Update()
    {
        // Exponential moving average that moves the estimate 10% toward each new unscaled delta.
        // Example: 0.020 with a 0.030 frame becomes 0.021.
        deltaTime += (Time.unscaledDeltaTime - deltaTime) * 0.1f;

        // The refresh timer uses scaled Time.time, while the average above uses unscaled time.
        if (Time.time - time >= 1f)
        {
            time = Time.time;

            if (TrafficManager.InstanceExists)
            {
                OnTrafficCountUpdate(TrafficManager.Instance.GetTrafficCount());
            }

            // Example: a smoothed 0.016 s gives 62.5, which is truncated to 62.
            OnFPSCountUpdate((int)(1.0f / deltaTime));

            OnHeapMemoryUpdate();
            
            UpdateMultithreadRendering();
        }
    }

    private void UpdateMultithreadRendering()
    {
        if (graphicsMultiThreadedTextValue)
        {
            graphicsMultiThreadedTextValue.text = $"{SystemInfo.graphicsMultiThreaded}";
        }

        if (renderingThreadingModeTextValue)
        {
            renderingThreadingModeTextValue.text = $"{SystemInfo.renderingThreadingMode}";
        }
    }
    private void OnResolutionScaleChanged(float resoScale)
    {
        if (resolutionScaleTextValue)
        {
            resolutionScaleTextValue.text = $"{resoScale}";
        }
    }

    private void OnHeapMemoryUpdate()
    {
        if (heapMemoryAllocTotalTextValue)
        {
            // Bytes are divided by 1000 three times, giving decimal gigabytes: 2,500,000,000
            // becomes 2,500,000, then 2500, then 2.5, shown as "2.50". The first division is on
            // integers, so remainders below a thousand bytes are dropped.
            float memoryAllocTotal = Profiler.GetTotalAllocatedMemoryLong() / 1000L;
            // The second figure adds unused reserved memory to total reserved memory.
            float memoryTotalRes = (Profiler.GetTotalUnusedReservedMemoryLong() + Profiler.GetTotalReservedMemoryLong()) / 1000L;
            memoryAllocTotal /= 1000f;
            memoryTotalRes /= 1000f;
            memoryAllocTotal /= 1000f;
            memoryTotalRes /= 1000f;

            string convertedMemoryAllocTotal = String.Format("{0:f2}", memoryAllocTotal);
            string convertedTotalRes = String.Format("{0:f2}", memoryTotalRes);

            heapMemoryAllocTotalTextValue.text = convertedMemoryAllocTotal + " / " + convertedTotalRes + " (GB)";
        }
    }

    private void OnCPUBoundUpdated(bool bCPUBound)
    {
        if (cpuBoundTextValue)
        {
            cpuBoundTextValue.text = $"{bCPUBound}";
        }
    }

    private void OnTrafficCountUpdate(int trafficCount)
    {
        if (trafficCountTextValue)
        {
            trafficCountTextValue.text = $"{trafficCount}";
        }
    }

    private void OnFPSCountUpdate(int fps)
    {
        if (fpsCountTextValue)
        {
            fpsCountTextValue.text = $"{fps}";
        }
    }
}
