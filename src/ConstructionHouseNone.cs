/*
 * Every time the object is enabled, the rubble grows from zero to full height over one second,
 * with its X and Z scale held at 1.
 */
using System.Collections;
using UnityEngine;

public class ConstructionHouseNone : MonoBehaviour
{
    [SerializeField]
    private Transform rubbleTransform;

    private void OnEnable()
    {
        StartCoroutine(RubbleGrow());
    }

    private IEnumerator RubbleGrow()
    {
        Vector3 startScale = new Vector3(1, 0, 1);
        Vector3 endScale = new Vector3(1, 1, 1);

        rubbleTransform.localScale = startScale;

        float animateTimeOffset = Time.time;
        float animateTime = 0.0f;
        float animateDuration = 1.0f;

        // The loop ends on the first frame past one second. Vector3.Lerp clamps t, so that last
        // frame still sets the scale to exactly (1,1,1).
        while(animateTime <= 1.0f)
        {
            yield return null;

            animateTime = (Time.time - animateTimeOffset) / animateDuration;
            rubbleTransform.localScale = Vector3.Lerp(startScale, endScale, animateTime);
        }
    }
}
