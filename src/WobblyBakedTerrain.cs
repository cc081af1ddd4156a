/*
 * Marker component; WobblyTerrain.Start activates children carrying it and disables the real
 * Terrain.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class WobblyBakedTerrain : MonoBehaviour
{
}
