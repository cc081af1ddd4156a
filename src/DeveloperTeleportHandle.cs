/*
 * Empty marker component; a GameObject may carry at most one.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class DeveloperTeleportHandle : MonoBehaviour
{
}
