/*
 * Scales its transform uniformly from startScale to endScale over time seconds, then removes this
 * component, leaving the object at the final scale.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class Grow : MonoBehaviour
{
    [SerializeField]
    private float startScale = 0f;

    [SerializeField]
    private float endScale = 1f;

    [SerializeField]
    private float time = 1f;

    private float startTime;

    private void Awake()
    {
        startTime = Time.time;
    }

    private void Update()
    {
        // Fraction of the duration elapsed; e.g. time 2 with 1 second elapsed gives 0.5, a scale
        // halfway between start and end. Vector3.Lerp clamps values above 1.
        float delta = (Time.time - startTime) / time;

        transform.localScale = Vector3.Lerp(Vector3.one * startScale, Vector3.one * endScale, delta);

        if (delta >= 1f)
        {
            // Destroys only this component, not the GameObject.
            Destroy(this);
        }
    }

    public void Set(float startScale, float endScale, float time)
    {
        this.startScale = startScale;
        this.endScale = endScale;
        this.time = time;
        startTime = Time.time;

        transform.localScale = Vector3.Lerp(Vector3.one * startScale, Vector3.one * endScale, 0f);
    }
}
