/*
 * Breaks construction pieces that lose support. Each piece counts the intact supports that sit
 * lower than it and breaks itself when that count falls to zero. A recalculation is triggered when
 * a support or connected piece breaks on the server or resets. Requests are merged into one
 * deferred run per frame, which then runs one frame later in a coroutine. A neighbour-triggered
 * recalculation also asks the connected and support pieces to recalculate without broadcasting
 * further, so a collapse spreads one step at a time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class ConstructionDestructableStability : MonoBehaviour
{
    /// <summary>
    /// Each qualifying support adds this much; a score of MinScore or less triggers the break.
    /// </summary>
    private const int FullSupportScore = 1;
    private const float MinScore = 0f;
    /// <summary>
    /// Only scales the gizmo colour, so a score of 2 maps to 0.4, between red and green.
    /// </summary>
    private const float MaxScore = 5f;

    [SerializeField] private ConstructionDestructable[] supportDestructables;
    [SerializeField] private ConstructionDestructable[] connectedDestructables;

    /// <summary>
    /// Last computed score, kept serialized so a reset can restore it without recomputing.
    /// </summary>
    [SerializeField, HawkReadOnly] private int bakedStablityScore;
    /// <summary>
    /// Set when an overlap finds something other than another piece; while true, CheckStability
    /// never breaks this piece.
    /// </summary>
    [SerializeField, HawkReadOnly] private bool bIgnoreStablity;

    private int stablityScore;

    private Coroutine calculateStabilityCoroutine;
    /// <summary>
    /// Stops more than one deferred run being queued per frame.
    /// </summary>
    private bool bPendingCalculation;

    private static List<ConstructionDestructable> DestructablesCache = new List<ConstructionDestructable>();

    private void Start()
    {
        ConstructionDestructable destructable = GetComponent<ConstructionDestructable>();
        if (destructable)
        {
            destructable.onReset += OnDestructableReset;
            // Called once directly so the live score starts from the baked one.
            OnDestructableReset(destructable);
        }

        foreach (ConstructionDestructable supportDestructable in supportDestructables)
        {
            supportDestructable.onServerDestructedSpawnedData += (x) => CalculateStabilityScore();
            supportDestructable.onReset += (x) => CalculateStabilityScore();
        }

        foreach (ConstructionDestructable connectedDestructable in connectedDestructables)
        {
            connectedDestructable.onServerDestructedSpawnedData += (x) => CalculateStabilityScore();
            connectedDestructable.onReset += (x) => CalculateStabilityScore();
        }
    }

    private void OnDisable()
    {
        calculateStabilityCoroutine = null;
    }

    private void OnDestructableReset(ConstructionDestructable destructable)
    {
        stablityScore = bakedStablityScore;
    }

    private void CalculateStabilitySupport()
    {
        MeshFilter meshFilter = GetComponent<MeshFilter>();
        if (meshFilter)
        {
            Bounds bounds = meshFilter.sharedMesh.bounds;

            // The box is the mesh bounds grown by half, so pieces that only touch this one are
            // also found.
            Collider[] overlaps = Physics.OverlapBox(transform.position + bounds.center, bounds.extents * 1.5f, transform.rotation, int.MaxValue, QueryTriggerInteraction.Ignore);

            List<ConstructionDestructable> connected = new List<ConstructionDestructable>();
            List<ConstructionDestructable> support = new List<ConstructionDestructable>();

            Vector3 position = transform.position;
            bIgnoreStablity = false;

            foreach (Collider col in overlaps)
            {
                ConstructionDestructable constructionDestructable = col.GetComponentElseParent<ConstructionDestructable>();
                if (constructionDestructable && constructionDestructable != this)
                {
                    Vector3 destructablePosition = constructionDestructable.transform.position;
                    // A piece more than 0.5 units lower counts as support; any other piece, above
                    // or beside, counts as connected.
                    if (position.y - destructablePosition.y > 0.5f)
                    {
                        if (!support.Contains(constructionDestructable))
                            support.Add(constructionDestructable);
                    }
                    else
                    {
                        if (!connected.Contains(constructionDestructable))
                            connected.Add(constructionDestructable);
                    }
                }
                else
                {
                    bIgnoreStablity = true;
                }
            }

            connectedDestructables = connected.ToArray();
            supportDestructables = support.ToArray();
        }
    }

    public void CalculateStabilityScore(bool bBroadcastToConnected = true)
    {
        if (bPendingCalculation)
            return;

        bPendingCalculation = true;
        PerFrameManager.Run(() =>
        {
            bPendingCalculation = false;

            // Skipped while a calculation is already running or the object is inactive, since a
            // coroutine cannot start on an inactive object.
            if (calculateStabilityCoroutine == null && gameObject.activeInHierarchy)
                calculateStabilityCoroutine = StartCoroutine(CalculateStabilityScoreEn(bBroadcastToConnected));
        });
    }

    private IEnumerator CalculateStabilityScoreEn(bool bBroadcastToConnected = true)
    {
        // Waits one frame so pieces broken this frame have already set their destructed flags.
        yield return null;

        CalculateStabilityScore_Internal(bBroadcastToConnected);

        calculateStabilityCoroutine = null;
    }

    private void CalculateStabilityScore_Internal(bool bBroadcastToConnected = true)
    {
        ConstructionDestructable destructable = GetComponent<ConstructionDestructable>();
        // A destructed piece keeps its last baked score instead of recomputing.
        if (destructable && !destructable.IsDestructed())
        {
            DestructablesCache.Clear();
            bakedStablityScore = GetStabilityScore(destructable, DestructablesCache);
        }

        stablityScore = bakedStablityScore;

        if (bBroadcastToConnected)
        {
            foreach (ConstructionDestructable connected in connectedDestructables)
            {
                // Neighbours are passed false so the update does not bounce back and forth between
                // pieces.
                connected.GetComponent<ConstructionDestructableStability>().CalculateStabilityScore(false);
            }

            foreach (ConstructionDestructable support in supportDestructables)
            {
                support.GetComponent<ConstructionDestructableStability>().CalculateStabilityScore(false);
            }
        }

        CheckStability();
    }

    private int GetStabilityScore(ConstructionDestructable starter, List<ConstructionDestructable> checkedDestructables)
    {
        int stabilityScore = 0;
        foreach (ConstructionDestructable supportDestructable in supportDestructables)
        {
            // Each support counts once; destructed supports and the piece itself are skipped.
            if (starter != supportDestructable && !supportDestructable.IsDestructed() && !checkedDestructables.Contains(supportDestructable))
            {
                checkedDestructables.Add(supportDestructable);
                // A support must sit at least 0.03 units lower. For example, two intact supports
                // below give 2, and once both break the score drops to 0 and the piece breaks.
                if (starter.transform.position.y - supportDestructable.transform.position.y >= 0.03f)
                    stabilityScore += FullSupportScore;
            }
        }

        return stabilityScore;
    }

    private void CheckStability()
    {
        if (stablityScore <= MinScore)
        {
            if (!bIgnoreStablity)
            {
                ConstructionDestructable destructable = GetComponent<ConstructionDestructable>();
                if (destructable)
                    destructable.Destruct(Vector3.down);
            }
        }
    }

    private void OnDrawGizmos()
    {
        MeshFilter meshFilter = GetComponent<MeshFilter>();

        if (meshFilter)
        {
            float stability = (Mathf.Clamp(Application.isPlaying ? stablityScore : bakedStablityScore, MinScore, MaxScore) - MinScore) / MaxScore;
            if (bIgnoreStablity)
                stability = 1f;

            Gizmos.color = Color.Lerp(Color.red, Color.green, stability);
            Gizmos.DrawMesh(meshFilter.sharedMesh, transform.position, transform.rotation);
        }
    }
}
