/*
 * Holds a resolution scale that starts at 1 and a CPU-bound flag that starts true, both read
 * through getters. Public delegate fields let other code subscribe to changes of either value.
 */
using UnityEngine;

[UnitySingletonAttribute(UnitySingletonAttribute.Type.Game, false, "", false, true)]
public class DynamicResolutionManager : UnitySingleton<DynamicResolutionManager>
{
    const float Min = 0.5f;

    public delegate void OnCPUBound(bool bCPUBound);
    public delegate void OnResolutionScaleChanged(float resoScale);
    public OnCPUBound onCPUBoundChanged;
    public OnResolutionScaleChanged onResolutionScaleChanged;

    private float resoScale = 1f;
    private bool bCPUBound = true;
    private int prevCount;

    public bool IsCPUBound()
    {
        return bCPUBound;
    }
    public float GetCurrentResolutionScale()
    {
        return resoScale;
    }
}
