/*
 * Supplies a grab transform and whether easy grabbing is currently enabled.
 */
using UnityEngine;

public interface IEasyPlayerGrab
{
    Transform GetEasyGrabTransform();
    bool IsEasyGrabEnabled();
}
