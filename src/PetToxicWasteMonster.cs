/*
 * Plays its particle system whenever the pet's movement starts flourishing. The end of flourishing
 * is ignored.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PetToxicWasteMonster : MonoBehaviour
{
  [SerializeField]
  private ParticleSystem particleSystem;
  private void Start() {
    PetMovement petMovement = GetComponent<PetMovement>();
    if (petMovement) {
      petMovement.onAnimationState_SetFlourishing += SetFlourishing;
    }
  }
  private void SetFlourishing(bool bFlourishing){
    if(bFlourishing && particleSystem){
      particleSystem.Play();
    }
  }
}
