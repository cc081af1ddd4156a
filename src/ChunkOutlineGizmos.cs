/*
 * Draws red editor gizmos over a 100 by 100 area starting at the object's position, filled and 500
 * high when selected.
 */
using UnityEngine;

public class ChunkOutlineGizmos : MonoBehaviour
{
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Vector3 cubeVec = new Vector3(100, 0.2f, 100);
        // Half-size offset puts the box's minimum corner at the position.
        Gizmos.DrawWireCube(transform.position + (cubeVec * 0.5f), cubeVec);
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        Vector3 cubeVec = new Vector3(100, 0.2f, 100);
        Gizmos.DrawCube(transform.position + (cubeVec * 0.5f), cubeVec);

        cubeVec = new Vector3(100, 500, 100);
        Gizmos.DrawCube(transform.position + (cubeVec * 0.5f), cubeVec);
    }
}
