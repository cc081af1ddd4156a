/*
 * When its DynamicObject is destroyed, plays a pooled particle at the anchor, or at this transform
 * if no anchor is set.
 */
using UnityEngine;
public class DynamicObjectDestroyPlayParticle : DynamicObjectDestroy {
  [SerializeField]
  private BaseParticle baseParticlePrefab;
  [SerializeField]
  private Transform particleAnchor;
  public override void OnDynamicObjectDestroy(DynamicObject dynamicObject) {
    if(baseParticlePrefab){
      if (!particleAnchor) {
        particleAnchor = transform;
      }
      UnitySingleton<ParticleManager>.Instance.PopPlayPush(baseParticlePrefab, particleAnchor.position, particleAnchor.rotation);
    }
  }
}
