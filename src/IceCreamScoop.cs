using UnityEngine;

/// <summary>
/// Marks a networked object as an ice cream scoop, so buckets (cones) can find the scoops put in them.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
public class IceCreamScoop : MonoBehaviour
{
}
