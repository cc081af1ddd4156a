/*
 * Serves loading tips from a single asset loaded from Resources on first request. The list is
 * shuffled once and then rotated, so tips come out in a fixed cycle without repeats until all have
 * been shown.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "Tips", menuName = "ScriptableObjects/Data/Tips", order = 1)]
public class TipsScriptableObject : ScriptableObject
{
    // Public
    public static string GetRandomTip()
    {
        // Get the instance
        if (!instance)
        {
            instance = Resources.Load<TipsScriptableObject>("ScriptableObject/Data/Tips");
            if (instance)
            {
                instance.Shuffle();
            }
        }

        // Get the tips of the scriptableobject
        if (instance)
        {
            return instance.GetRandomTip_Internal();
        }

        // Returned when the asset cannot be loaded, and the load is retried on the next call.
        return "Unknown";
    }

    // Private
    [SerializeField] private List<string> tips;

    private static TipsScriptableObject instance = null;

    private void Shuffle()
    {
        if (tips != null)
        {
            // Each pass swaps a random element into index 0, and this repeats Count times.
            for (int i = 0; i < tips.Count; ++i)
            {
                int rand = UnityEngine.Random.Range(0, tips.Count);
                string temp = tips[rand];
                tips[rand] = tips[0];
                tips[0] = temp;
            }
        }
    }

    private string GetRandomTip_Internal()
    {
        // Get the tips of the scriptableobject
        if (tips != null && tips.Count > 0)
        {
            // Moves the front tip to the back, e.g. [A,B,C] returns A and leaves [B,C,A], so each
            // tip appears once every Count calls.
            string tip = tips[0];
            tips.RemoveAt(0);
            tips.Add(tip);
            return tip;
        }

        return "Unknown";
    }
}
