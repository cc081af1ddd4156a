/*
 * A Button that, after each visual state transition, passes the new state and the instant flag to
 * stateCallback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class UIButtonStateCallback : Button
{
    public Action<UISelectionState, bool> stateCallback;
    protected override void DoStateTransition(SelectionState state, bool instant)
    {
        base.DoStateTransition(state, instant);
        stateCallback?.Invoke((UISelectionState)state, instant);
    }
}
