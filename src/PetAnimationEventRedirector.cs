/*
 * Forwards animation events raised on this object to the PetSound found on it or a parent, which
 * is looked up once in Awake.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PetAnimationEventRedirector : MonoBehaviour
{
    PetSound petSound;

    void Awake()
    {
        petSound = GetComponentInParent<PetSound>();
    }

    // Called from an animation event
    public void PetSoundOneShot()
    {
        petSound.PetSoundOneShot();
    }

    public void EnterMovementSound()
    {
        petSound.EnterMovementSound();
    }
}
