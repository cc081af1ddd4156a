/*
 * Moves a room emitter's sound along a polyline made from splineParent's children while any local
 * player is inside the trigger. Entry starts the inherited sound and then a coroutine. Every tenth
 * of a second the coroutine takes the centre of the local players' gameplay camera positions and
 * projects it onto the polyline. Every frame it eases the sound's 3D position toward that target.
 * Exit stops the sound and the coroutine.
 */
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;

public class WobblySoundEmitterSpline : WobblySoundEmitterRoom
{
    [SerializeField] private Transform splineParent;

    private Coroutine splineUpdateCoroutine;

    private Vector3 newSplinePosition;
    private Vector3 lastSplinePosition;

    protected override void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnFirstLocalPlayerEnter(playerCharacter);

        splineUpdateCoroutine ??= StartCoroutine(SplineUpdate());
    }

    protected override void OnLastLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnLastLocalPlayerExit(playerCharacter);

        if (splineUpdateCoroutine != null)
        {
            StopCoroutine(splineUpdateCoroutine);

            splineUpdateCoroutine = null;
        }
    }

    private IEnumerator<object> SplineUpdate()
    {
        // Child positions are read once each time the coroutine starts, so moving the children
        // takes effect only on the next entry.
        Vector3[] cachedPoints = new Vector3[splineParent.childCount];

        for (int i = 0; i < cachedPoints.Length; i++)
        {
            cachedPoints[i] = splineParent.GetChild(i).position;
        }

        float time = Time.time;
        bool bInit = false;

        while (true)
        {
            yield return null;

            // bInit forces a target on the first frame, before the 0.1 s throttle applies.
            if (Time.time - time >= 0.1f || !bInit)
            {
                time = Time.time;

                List<PlayerCharacter> players = GetOverlappingLocalPlayers();

                int count = players != null ? players.Count : 0;

                if (players != null && count > 0)
                {
                    PlayerController controller = players[0].GetPlayerController();
                    GameplayCamera gameplayCamera = controller ? controller.GetGameplayCamera() : null;

                    if (gameplayCamera && controller)
                    {
                        // Starting the box at the first camera with zero size keeps the world
                        // origin out of the centre.
                        Bounds bounds = new Bounds(gameplayCamera.transform.position, Vector3.zero);

                        for (int i = 1; i < count; ++i)
                        {
                            controller = players[i].GetPlayerController();

                            if (controller)
                            {
                                gameplayCamera = controller.GetGameplayCamera();

                                if (gameplayCamera)
                                {
                                    bounds.Encapsulate(gameplayCamera.transform.position);
                                }
                            }
                        }

                        // If the first player has no controller or camera, this is skipped and the
                        // previous target is kept.
                        Vector3 pos = bounds.center;

                        newSplinePosition = GetPointOnSpline(pos, cachedPoints);
                    }
                }
            }

            if (bInit)
            {
                // Easing is scaled by frame time. At 60 fps each frame covers 10/60, about a
                // sixth, of the remaining gap. The first frame snaps straight to the target.
                lastSplinePosition = Vector3.Lerp(lastSplinePosition, newSplinePosition, Time.deltaTime * 10);
            }
            else
            {
                bInit = true;

                lastSplinePosition = newSplinePosition;
            }

            FMOD.Studio.EventInstance eventInstance = GetEventInstance();

            if (eventInstance.isValid())
            {
                eventInstance.set3DAttributes(lastSplinePosition.To3DAttributes());
            }
        }
    }

    /// <summary>
    /// Finds the nearest vertex, projects onto the one or two segments that meet there and returns
    /// the closer projection. points needs at least two entries, because the end cases read
    /// points[1] and points[Length - 2].
    /// </summary>
    public Vector3 GetPointOnSpline(Vector3 position, Vector3[] points)
    {
        int closestPoint = GetClosestPoint(position, points);

        if (closestPoint == 0)
        {
            return GetSplineSegment(points[0], points[1], position);
        }
        else if (closestPoint == points.Length - 1)
        {
            return GetSplineSegment(points[points.Length - 2], points[points.Length - 1], position);
        }
        else
        {
            Vector3 result1 = GetSplineSegment(points[closestPoint - 1], points[closestPoint], position);
            // This segment is passed in reverse order, which gives the same clamped projection.
            Vector3 result2 = GetSplineSegment(points[closestPoint + 1], points[closestPoint], position);

            if (((position - result1).sqrMagnitude) < ((position - result2).sqrMagnitude))
            {
                return result1;
            }
            else
            {
                return result2;
            }
        }
    }

    /// <summary>
    /// Clamped projection of pos onto the segment from p1 to p2. Example with p1 (0,0,0) and p2
    /// (10,0,0): pos (4,3,0) gives dot 4, and 16 &lt;= 100, so the result is (4,0,0). pos (-2,1,0)
    /// gives dot -2, so the result is p1. pos (12,0,0) gives 144 &gt; 100, so the result is p2.
    /// </summary>
    public Vector3 GetSplineSegment(Vector3 p1, Vector3 p2, Vector3 pos)
    {
        Vector3 p1ToPos = pos - p1;
        Vector3 p1ToP2 = p2 - p1;

        Vector3 segmentDirection = p1ToP2.normalized;

        float dot = Vector3.Dot(segmentDirection, p1ToPos);

        if (dot < 0f)
        {
            return p1;
        }
        else if (dot * dot > (p2 - p1).sqrMagnitude)
        {
            return p2;
        }
        else
        {
            return p1 + segmentDirection * dot;
        }
    }

    /// <summary>
    /// Linear scan. The strict &lt; keeps the first of equally close points, and an empty array
    /// returns -1.
    /// </summary>
    private int GetClosestPoint(Vector3 position, Vector3[] points)
    {
        float minSqrDistance = float.MaxValue;
        int minIndex = -1;

        for (int i = 0; i < points.Length; i++)
        {
            float sqrDistance = (position - points[i]).sqrMagnitude;

            if (sqrDistance < minSqrDistance)
            {
                minSqrDistance = sqrDistance;
                minIndex = i;
            }
        }

        return minIndex;
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        if (splineParent && splineParent.childCount > 1)
        {
            Gizmos.color = Color.magenta;

            for (int i = 0; i < splineParent.childCount - 1; i++)
            {
                Gizmos.DrawLine(splineParent.GetChild(i).position, splineParent.GetChild(i + 1).position);
            }
        }

        if (splineUpdateCoroutine != null)
        {
            Gizmos.color = Color.yellow;

            Gizmos.DrawSphere(lastSplinePosition, 1);
        }
    }
}
