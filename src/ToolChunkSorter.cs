/*
 * Serialized settings for an edit-mode tool, one per GameObject, with mesh combining on by
 * default.
 */
using UnityEngine;

[DisallowMultipleComponent]
[ExecuteInEditMode]
public class ToolChunkSorter : MonoBehaviour
{
    [SerializeField]
    private bool bConfirmedMeshCollider;

    [SerializeField]
    private WobblyHoliday wobblyHoliday;

    [SerializeField]
    private bool bCombineMesh = true;
}
