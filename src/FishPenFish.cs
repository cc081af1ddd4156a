/*
 * Serializable pairing of an Animator with a parent Transform for a pen fish.
 */
using System;
using UnityEngine;

[Serializable]
public struct FishPenFish
{
    public Animator animator;
    public Transform parent;
}
