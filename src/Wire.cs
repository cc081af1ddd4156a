/*
 * Networked wire that copies its children's local poses onto the replacement when its world object
 * is replaced, and reports whether a transform is one of its connectable ends.
 */
using HawkNetworking;
using System;
using UnityEngine;

public class Wire : DynamicObject
{
    [SerializeField]
    private Transform[] connectEnds;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (worldDynamicObject)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }
    }
    // Keep local transforms of the new wires
    private void OnReplacement(HawkNetworkObject replacementObject)
    {
        Wire replacementWire = replacementObject.GetNetworkBehaviour() as Wire;
        if (replacementWire)
        {
            // Transforms are paired by index in GetComponentsInChildren order, so both hierarchies
            // must list matching transforms in the same order, and the replacement needs at least
            // as many.
            Transform[] currentTransforms = transform.GetComponentsInChildren<Transform>();
            Transform[] replacementTransforms = replacementWire.GetComponentsInChildren<Transform>();
            for (int i = 0; i < currentTransforms.Length; i++)
            {
                replacementTransforms[i].localPosition = currentTransforms[i].localPosition;
                replacementTransforms[i].localRotation = currentTransforms[i].localRotation;
            }
        }
    }
    public bool IsWireConnectionEnd(Transform transform)
    {
        if (connectEnds == null)
        {
            return false;
        }

        // Matches by reference; a null array has already returned false above.
        return Array.IndexOf(connectEnds, transform) != -1;
    }
}
