using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A set of buttons spread over the world (TouchButtonSetBundleSystem); once the given number of them
/// has been pressed, the system completes. Server only: the buttons report to it on the server.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
public class BundleButtonSystem : MonoBehaviour
{
    public Action<BundleButtonSystem> onSystemComplete;

    [SerializeField]
    private int buttonsToPress = 1;

    /// <summary>
    /// Kept by the buttons' GUIDs, so a button that is unloaded and loaded again stays pressed.
    /// </summary>
    private HashSet<Guid> pressedButtons = new HashSet<Guid>();
    private bool bComplete;

    public void ButtonPressed(Guid buttonGUID)
    {
        if (!pressedButtons.Add(buttonGUID) || bComplete)
        {
            return;
        }

        if (pressedButtons.Count >= buttonsToPress)
        {
            bComplete = true;
            onSystemComplete?.Invoke(this);
        }
    }

    public bool IsButtonPressed(Guid buttonGUID)
    {
        return pressedButtons.Contains(buttonGUID);
    }
}
