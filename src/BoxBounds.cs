/*
 * Holds a serialized local-space box and maps it into world space through the transform's position
 * and rotation, for overlap queries and random sampling. Transform scale is not applied: the
 * extents are used as they are.
 */
using UnityEngine;

public class BoxBounds : MonoBehaviour
{
    [SerializeField] private Bounds bounds = new Bounds(Vector3.zero, Vector3.one);

    /// <summary>
    /// Runs when the component is added or reset in the editor, and restores a unit box at the
    /// local origin.
    /// </summary>
    private void Reset()
    {
        bounds.center = Vector3.zero;
        bounds.size = Vector3.one;
    }

    public Bounds GetBounds()
    {
        return bounds;
    }

    public Collider[] Overlaps(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        Quaternion rotation = transform.rotation;
        // The center is rotated here, as in GetRandomPointInside, so both use the same region.
        return Physics.OverlapBox(transform.position + (rotation * bounds.center), bounds.extents, rotation, layerMask, queryTriggerInteraction);
    }

    public void SetBounds(Bounds bounds)
    {
        this.bounds = bounds;
    }

    public Vector3 GetRandomPointInside()
    {
        Vector3 extents = bounds.extents;
        // Each axis is drawn uniformly between minus and plus its extent. For example, size
        // (2,4,2) gives x and z in [-1,1] and y in [-2,2].
        Vector3 randomOffset = new Vector3(Random.Range(-extents.x, extents.x), Random.Range(-extents.y, extents.y), Random.Range(-extents.z, extents.z));
        return transform.position + (transform.rotation * (bounds.center + randomOffset));
    }
}
