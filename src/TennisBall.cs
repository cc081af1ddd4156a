/*
 * Marker component with no behaviour, at most one per object.
 */
using UnityEngine;

#pragma warning disable CS8602 // Dereference of a possibly null reference.

[DisallowMultipleComponent]
public class TennisBall : MonoBehaviour
{
}
