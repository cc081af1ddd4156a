/*
 * Reports whether a Simon Says puzzle, found by GUID, has been completed. Awake takes the first
 * component already registered under the GUID, and OnEnable subscribes for later assignments, so
 * the reference is set either way.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleTempleSimpleSimonSaysPredicate : PredicateComponent
{
    [SerializeField]
    private string simonSaysGUID;

    private PuzzleTempleSimpleSimonSays simonSays;

    private void Awake()
    {
        // Guid.Parse throws if the serialized string is not a valid GUID.
        Guid guid = Guid.Parse(simonSaysGUID);
        UnitySingleton<GUIDComponentManager>.Instance.TryGetGUIDComponents(guid, out List<GUIDComponent> guidComponents);
        if (guidComponents != null && guidComponents.Count > 0)
        {
            OnAssigned(guidComponents[0]);
        }
    }

    private void OnEnable()
    {
        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(System.Guid.Parse(simonSaysGUID), new System.Action<GUIDComponent>(OnAssigned));
        }
    }

    private void OnDisable()
    {
        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(System.Guid.Parse(simonSaysGUID), new System.Action<GUIDComponent>(OnAssigned));
        }
    }

    private void OnAssigned(GUIDComponent guidComponent)
    {
        this.simonSays = guidComponent.GetComponent<PuzzleTempleSimpleSimonSays>();
    }

    public override bool IsTrue()
    {
        // False until a component is assigned, and also false if that object has no
        // PuzzleTempleSimpleSimonSays.
        return simonSays != null && simonSays.IsCompleted();
    }
}
