/*
 * Takes the explosion forwarded from the breakable door and applies it once to every child
 * rigidbody; later calls are ignored.
 */
using HawkNetworking;
using UnityEngine;

public class PuzzleStoneDoorBreakableParts : HawkNetworkBehaviour, IExplode {
    private bool bExploded;
    
    public void Explode(ExplodeData data) {
        if (bExploded) {
            return;
        }

        bExploded = true;
        foreach (Rigidbody rigidbody in GetComponentsInChildren<Rigidbody>()) {
            data.ApplyForce(rigidbody);
        }
    }
}
