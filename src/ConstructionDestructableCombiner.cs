/*
 * Keeps a combined mesh in step with the breakable pieces under combineTransform. On Start it
 * subscribes to every ConstructionDestructable below that transform, including inactive ones. It
 * reruns the MeshCombiner's CombineAll whenever any of those pieces breaks or is reset.
 */
using MeshCombineStudio;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class ConstructionDestructableCombiner : MonoBehaviour
{
    [SerializeField] private Transform combineTransform;
    [SerializeField] private MeshCombiner meshCombiner;

    /// <summary>
    /// Shared static buffer that is cleared before each fill and only read inside Start.
    /// </summary>
    private static List<ConstructionDestructable> Cache = new List<ConstructionDestructable>();

    private void Start()
    {
        if (combineTransform)
        {
            Cache.Clear();
            combineTransform.gameObject.GetComponentsInChildren(true, Cache);
            for (int i = 0; i < Cache.Count; i++)
            {
                Cache[i].onReset += OnDestructableReset;
                Cache[i].onDestructed += OnDestructed;
            }
        }
        else
        {
            Debug.LogError("No combine transform assigned for " + gameObject.name);
        }
    }

    private void OnDestructableReset(ConstructionDestructable destructable)
    {
        if (meshCombiner)
        {
            meshCombiner.CombineAll();
        }
    }

    private void OnDestructed(ConstructionDestructable destructable)
    {
        if (meshCombiner)
        {
            meshCombiner.CombineAll();
        }
    }
}
