using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps the trigger colliders of every water body in play, so effects that must stop at water
/// (rain and snow particles) can add them as they come and go.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false)]
public class WaterManager : UnitySingleton<WaterManager>
{
    public Action<Water, List<Collider>> onWaterTriggersAssigned;
    public Action<Water, List<Collider>> onWaterTriggersUnassigned;

    private Dictionary<Water, List<Collider>> waterTriggers = new Dictionary<Water, List<Collider>>();

    public void Assign(Water water)
    {
        if (waterTriggers.ContainsKey(water))
            return;

        List<Collider> triggers = new List<Collider>();
        foreach (Collider collider in water.GetComponentsInChildren<Collider>(true))
        {
            if (collider.isTrigger)
                triggers.Add(collider);
        }

        waterTriggers.Add(water, triggers);
        onWaterTriggersAssigned?.Invoke(water, triggers);
    }

    public void Unassign(Water water)
    {
        if (waterTriggers.Remove(water, out List<Collider> triggers))
        {
            onWaterTriggersUnassigned?.Invoke(water, triggers);
        }
    }

    public void IterateAllWaterTriggers(Action<Water, List<Collider>> action)
    {
        foreach (KeyValuePair<Water, List<Collider>> pair in waterTriggers)
        {
            action(pair.Key, pair.Value);
        }
    }
}
