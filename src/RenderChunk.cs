/*
 * Holds a visibility flag for a group of renderers and toggles them together; it also carries an
 * override transform and a destroyed flag that RenderChunkSystem reads.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class RenderChunk : MonoBehaviour
{
    [SerializeField]
    private Transform transform;

    private Renderer[] renderers;
    private bool bVisible;
    private Vector2Int chunkPosition;
    private bool bDestroyed;

    public void SetVisible(bool bVisible, bool bForce = false)
    {
        // Calls that repeat the current state return early unless bForce is set, as
        // RenderChunkSystem.Assign does to hide a newly assigned chunk.
        if (this.bVisible == bVisible && !bForce)
        {
            return;
        }

        this.bVisible = bVisible;

        // Any exception from the loop is logged against this object instead of propagating to the
        // camera callback that called SetVisible.
        try
        {
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].enabled = bVisible;
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError(e.ToString(), gameObject);
        }
    }


    public void SetOverrideTransform(Transform transform)
    {
        this.transform = transform;
    }

    public Transform GetOverrideTransform()
    {
        return transform;
    }

    public bool IsDestroyed()
    {
        return bDestroyed;
    }
}
