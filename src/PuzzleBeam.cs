/*
 * Traces a light beam from a PuzzleBeamStart through chained mirrors and draws it with the
 * LineRenderer. Every 0.1 seconds UpdateBeam raycasts from the start; each PuzzleMirrorReflector
 * it hits sends the next ray along that mirror's forward axis. The trace stops at the first
 * non-mirror hit, at a miss, or after the point cap. It then turns reflectors on or off by
 * comparing this pass's hit list with the previous pass's list. It tells a PuzzleBeamEnd only when
 * the end being hit changes.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(LineRenderer))]
[ExecuteAlways]
public class PuzzleBeam : MonoBehaviour
{
    private const float UpdateInterval = 0.1f;

    /// <summary>
    /// Size of the point array, so the start point plus at most 9 ray hits or miss points.
    /// </summary>
    private const int MaxBounce = 10;

    private const float MaxRayDistance = 100.0f;

    [SerializeField]
    private PuzzleBeamStart beamStart;

    private LineRenderer lineRenderer;

    private Vector3[] positions = new Vector3[MaxBounce];

    /// <summary>
    /// These two lists are swapped in contents each pass so Reflect(false) goes only to reflectors
    /// that dropped out of the beam.
    /// </summary>
    private List<PuzzleMirrorReflector> previousReflectors = new List<PuzzleMirrorReflector>();
    private List<PuzzleMirrorReflector> currentReflectors = new List<PuzzleMirrorReflector>();

    private float time;

    private PuzzleBeamEnd previousEnd;

    private void Awake()
    {
        lineRenderer = GetComponent<LineRenderer>();
        if (lineRenderer)
        {
            lineRenderer.positionCount = 0;
        }
    }

    private void OnEnable()
    {
    }

    private void OnDisable()
    {

    }

    private void FixedUpdate()
    {
        // Throttles tracing to about ten passes per second instead of every physics step.
        if (Time.time - time >= UpdateInterval)
        {
            time = Time.time;
            UpdateBeam();
        }
    }

    private void UpdateBeam()
    {
        if(lineRenderer == null || beamStart == null)
        {
            return;
        }

        int index = 0;
        Vector3 position = beamStart.transform.position;
        Vector3 forward = beamStart.transform.forward;
        PuzzleMirrorReflector previousMirror = null;
        PuzzleBeamEnd beamEnd = null;

        // Slot 0 is always the start point, so index is 1 before the first ray.
        positions[index++] = position;

        currentReflectors.Clear();

        do
        {
            if(previousMirror)
            {
                // The outgoing direction is the mirror's own forward axis, not a reflection of the
                // incoming ray, so turning a mirror aims the beam.
                forward = previousMirror.transform.forward;
            }
            previousMirror = null;

            RaycastHit hit;
            if(Physics.Raycast(position, forward, out hit, MaxRayDistance, 
                int.MaxValue, QueryTriggerInteraction.Ignore))
            {
                position = hit.point;
                // GetComponent returns null for a non-mirror hit, and that null is still added to
                // the list; the null checks in the loops below skip it.
                previousMirror = hit.collider.GetComponent<PuzzleMirrorReflector>();
                currentReflectors.Add(previousMirror);
                if (!previousMirror)
                {
                    beamEnd = hit.collider.GetComponent<PuzzleBeamEnd>();
                }
            }
            else
            {
                // On a miss the line goes on 100 units, and the null previousMirror ends the loop.
                position += (forward * MaxRayDistance);
            }

            positions[index++] = position;
        }
        while (index < MaxBounce && previousMirror && beamEnd == null);

        // For example, start → mirror A → wall gives three points: the loop runs twice and index
        // ends at 3. SetPositions then writes the whole array, and positionCount keeps only the
        // first index entries.
        lineRenderer.positionCount = index;
        lineRenderer.SetPositions(positions);

        foreach(PuzzleMirrorReflector reflector in currentReflectors)
        {
            if(reflector)
            {
                reflector.Reflect(true);
            }
        }

        foreach(PuzzleMirrorReflector reflector in previousReflectors)
        {
            if(!currentReflectors.Contains(reflector))
            {
                if (reflector)
                {
                    reflector.Reflect(false);
                }
            }
        }

        previousReflectors.Clear();
        previousReflectors.AddRange(currentReflectors);

        // This fires on edges only: the old end gets false and the new end gets true, so a beam
        // resting on one end does not repeat its event.
        if(beamEnd != previousEnd)
        {
            if(previousEnd)
            {
                previousEnd.OnBeamHitChanged(false);
            }

            if(beamEnd)
            {
                beamEnd.OnBeamHitChanged(true);
            }
        }
        previousEnd = beamEnd;
    }
}
