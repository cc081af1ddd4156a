/*
 * Counts, per IWaterInteract, how many of its non-trigger colliders are inside this trigger. It
 * tells the interact it entered or left the parent Water on the first entry and the last exit.
 * Trigger colliders and objects inactive in the hierarchy are skipped on both enter and exit.
 * RemoveFromWater drops the count without an exit callback.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class WaterTrigger : MonoBehaviour
{
    Dictionary<IWaterInteract, int> alreadyInWater = new Dictionary<IWaterInteract, int>();
    Water water;

    void Awake()
    {
        // Searches this object and its parents; the generated box is a child of its Water.
        water = GetComponentInParent<Water>();
    }

    void OnTriggerEnter(Collider other)
    {
        var interact = other.GetComponentElseParent<IWaterInteract>();
        // An object deactivated while inside sends exits that fail this test, so its count stays
        // until RemoveFromWater clears it.
        if (interact != null && !other.isTrigger && interact.GetGameObject().activeInHierarchy)
        {
            //Ovveride prevent that the controller stays in the water state.
            int count;
            if (alreadyInWater.TryGetValue(interact, out count))
            {
                // Example: two colliders enter, giving a count of 2. When one leaves the count is
                // 1 and no callback fires; when the second leaves OnExitedWater is called.
                alreadyInWater[interact] = count + 1;
            }
            else
            {
                alreadyInWater.Add(interact, 1);
                interact.OnEnteredWater(water, other);
            }
        }
    }

    void OnTriggerExit(Collider other)
    {
        var interact = other.GetComponentElseParent<IWaterInteract>();
        if (interact != null && !other.isTrigger && interact.GetGameObject().activeInHierarchy)
        {
            int count;
            if (alreadyInWater.TryGetValue(interact, out count))
            {
                --count;
                if(count <= 0)
                {
                    alreadyInWater.Remove(interact);
                    interact.OnExitedWater(water, other);
                }
                else
                {
                    alreadyInWater[interact] = count;
                }
            }
        }
    }

    public void RemoveFromWater(IWaterInteract waterInteract)
    {
        alreadyInWater.Remove(waterInteract);
    }
}
