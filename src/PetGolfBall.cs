/*
 * Tints the colour-change particle with the prop's primary colour, then plays the base particle.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PetGolfBall : MonoBehaviour
{
  [SerializeField]
  private BaseParticle baseParticle;
  [SerializeField]
  private ParticleSystem changeColorParticle;
  public void PlayParticle() {
    PropColour colour = GetComponent<PropColour>();
    if (colour && changeColorParticle) {
      ParticleSystem.MainModule particleMainModule = changeColorParticle.main;
      particleMainModule.startColor = colour.GetPrimaryColor();
    }
    if(baseParticle) {
      baseParticle.Play();
    }
  }
}
