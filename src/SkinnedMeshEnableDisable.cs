/*
 * Raises the onEnable or onDisable action whenever Unity enables or disables this component.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class SkinnedMeshEnableDisable : MonoBehaviour
{
    public Action onEnable;
    public Action onDisable;

    private void OnEnable()
    {
        onEnable?.Invoke();
    }

    private void OnDisable()
    {
        onDisable?.Invoke();
    }
}
