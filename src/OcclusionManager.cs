/*
 * Tracks enabled OcclusionComponents and spreads their checks over frames, recalculating
 * IteratorNum of them per Update in round-robin order.
 */
using System.Collections.Generic;
using UnityEngine;

[UnitySingleton(UnitySingletonAttribute.Type.SceneOnly, true, "", false, true)]
public class OcclusionManager : UnitySingleton<OcclusionManager> {
    private const int IteratorNum = 1;

    private List<OcclusionComponent> occlusions = new List<OcclusionComponent>();
    private int currentIndex;

    public void Assign(OcclusionComponent occlusion) {
        occlusions.Add(occlusion);
    }

    public void Unassign(OcclusionComponent occlusion) {
        occlusions.Remove(occlusion);
    }

    private void Update() {
        if (occlusions.Count == 0) {
            return;
        }

        int originalIndex = currentIndex;
        for (var i = 0; i < IteratorNum; i++) {
            // Wraps to the start, which also covers a list that shrank since the last frame.
            if (currentIndex >= occlusions.Count) {
                currentIndex = 0;
            }

            occlusions[currentIndex].CalculateOcclusion();

            currentIndex++;
            // Only matters when IteratorNum exceeds the list size; with 1 and three components,
            // each one updates every third frame.
            if (originalIndex == currentIndex) { //Return to first checked occlusion no more iterating
                break;
            }
        }
    }
}
