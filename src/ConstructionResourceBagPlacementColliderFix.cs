/*
 * Holds a running coroutine together with a collider's starting local position.
 */
using UnityEngine;

public struct ConstructionResourceBagPlacementColliderFix
{
    public Coroutine coroutine;
    public Vector3 colliderStartLocalPos;
}
