/*
 * Resizes a rope mesh to follow a lift platform by changing its local Y scale as the platform
 * moves from its starting position.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(MeshRenderer))]
public class ElevatorRope : MonoBehaviour
{
    [SerializeField] private Platform liftPlatform;

    private MeshFilter meshFilter;
    private Vector3 startLiftPosition;
    private Vector3 startScale;
    private Vector3 startSize;

    void Awake()
    {
        meshFilter = GetComponent<MeshFilter>();
        startLiftPosition = liftPlatform ? liftPlatform.transform.position : Vector3.zero;
        startScale = transform.localScale;
        if (meshFilter)
        {
            startSize = meshFilter.sharedMesh.bounds.size;
        }

        if (!liftPlatform)
            enabled = false;
    }

    void Update()
    {
        Vector3 delta = liftPlatform.transform.position - startLiftPosition;
        float dot = Vector3.Dot(delta, Vector3.up);
        // The length uses the full displacement, signed by its vertical part. With a mesh 2 units
        // tall, rising 4 units gives a size of 2 and reduces the Y scale by 2, while falling 4
        // units increases it by 2.
        float size = (delta.magnitude / startSize.y) * Mathf.Sign(dot);

        transform.localScale = startScale + new Vector3(0, -size, 0);
    }


}
