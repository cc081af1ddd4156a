/*
 * Bakes a path's points from the children of a parent, and runs a floaty's animator only where its
 * network object is the server.
 */
using System;
using UnityEngine;
using HawkNetworking;

[Serializable]
public class PuzzleCaveWhirlPoolFloatyPath
{
    public Transform nodeParent;
    [NonSerialized]
    public Vector3[] bakedNodes;

    public void Bake()
    {
        // Captures world positions in child order; children moved later need another Bake.
        bakedNodes = new Vector3[nodeParent.childCount];
        for (int i = 0; i < bakedNodes.Length; i++)
        {
            bakedNodes[i] = nodeParent.GetChild(i).transform.position;
        }
    }
}

public class PuzzleCaveWhirlPoolFloaty : HawkNetworkBehaviour
{
    [SerializeField]
    private Animator animator;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (animator)
        {
            animator.enabled = networkObject.IsServer();
        }
    }
}
