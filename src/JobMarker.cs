/*
 * Marker component adding nothing beyond PlayerVisibilityRenderer, limited to one per object.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class JobMarker : PlayerVisibilityRenderer
{
}
