/*
 * Drives a MeshCombiner: it combines everything once at start, and on each Recombine it waits
 * until the last combine has reported ready before combining again. The bCombiningReady flag links
 * the combiner's ready callback and the wait coroutine, so a new combine does not start while one
 * is still in progress.
 */
using MeshCombineStudio;
using System.Collections;
using UnityEngine;

public class FenceBatcher : MonoBehaviour
{
    [SerializeField] private MeshCombiner meshCombiner;

    /// <summary>
    /// Starts true so that a wait before any combine has begun ends at once; Start clears it before
    /// its own combine.
    /// </summary>
    private bool bCombiningReady = true;
    private WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
    private Coroutine coroutine;

    private void Start()
    {
        meshCombiner.OnCombiningReady += OnCombiningReady;
        meshCombiner.jobSettings.combineJobMode = MeshCombineJobManager.CombineJobMode.CombinePerFrame;
        meshCombiner.jobSettings.useMultiThreading = true;
        meshCombiner.jobSettings.useMainThread = false;
        // Cleared before CombineAll, so a Recombine issued meanwhile waits for OnCombiningReady.
        bCombiningReady = false;
        meshCombiner.InitMeshCombineJobManager();
        meshCombiner.CombineAll();
    }

    private void OnCombiningReady()
    {
        bCombiningReady = true;
    }

    public void Recombine()
    {
        // Unity null check that returns early when the call arrives after this component was
        // destroyed.
        if (!this)
        {
            return;
        }

        // Only one pending bake is kept; a newer request replaces the older wait.
        if (coroutine != null)
        {
            StopCoroutine(coroutine);
        }
        // StartCoroutine cannot run on an inactive object, so the request is dropped in that case.
        if (gameObject.activeInHierarchy)
        {
            coroutine = StartCoroutine(WaitAndBake());
        }
    }

    private IEnumerator WaitAndBake()
    {
        do
        {
            yield return endOfFrame;
        } while (!bCombiningReady);

        meshCombiner.jobSettings.combineJobMode = MeshCombineJobManager.CombineJobMode.CombinePerFrame;
        meshCombiner.jobSettings.useMultiThreading = true;
        meshCombiner.jobSettings.useMainThread = true;
        bCombiningReady = false;
        meshCombiner.CombineAll();
        coroutine = null;
    }

    public MeshCombiner GetMeshCombiner()
    {
        return meshCombiner;
    }
}
