/*
 * Returns the player controllers within a sphere around this transform, using the serialized
 * radius unless an override is given, and draws that radius as a red wire sphere when the object
 * is selected.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerControllersRadius : MonoBehaviour
{
    [SerializeField]
    private float radius = 100f;

    public List<PlayerController> GetPlayerControllers(bool bLocalOnly = true, float? overrideRadius = null)
    {
        // Only null falls back to radius, so an override of zero is used exactly as given.
        float r = overrideRadius.HasValue ? overrideRadius.Value : radius;
        return UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(transform.position, r, bLocalOnly);
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, radius);
    }
}
