/*
 * Drives a networked animal's animator and sounds: it sets the animator's cycle offset at network
 * start, then forwards speed, eating and flourish triggers to the animator, and plays a one-shot
 * sound attached to the object.
 */
using UnityEngine;
using HawkNetworking;
using FMODUnity;

public class Animal : HawkNetworkBehaviour
{
    /// <summary>
    /// Parameter hashes are computed once and shared by all animals, so per-frame calls avoid
    /// string lookups.
    /// </summary>
    static int Animator_Speed_ID = Animator.StringToHash("Speed");
    static int Animator_Eat_ID = Animator.StringToHash("bEat");

    [SerializeField]
    [EventRef]
    private string sound = "event:/Objects/Farm/Objects_Chicken";

    [SerializeField]
    private bool bUseSound = true;

    [SerializeField]
    private bool bAllowedToEat = true;

    private Animator animator;

    private PetSound petSound;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        animator = GetComponentInChildren<Animator>();
        if(animator)
        {
            // A random cycle offset in the range 0 to 1 keeps animals that run the same animation
            // from moving in step.
            animator.SetFloat("CycleOffset", Random.value);
        }
        petSound = GetComponent<PetSound>();
    }

    /// <summary>
    /// Plays nothing when sound is turned off or the event path is empty.
    /// </summary>
    public void PlayAnimalSound()
    {
        if(bUseSound)
        {
            if (!string.IsNullOrEmpty(sound))
            {
                FMODUnity.RuntimeManager.PlayOneShotAttached(sound, gameObject);
            }
        }
    }

    public void Flourish_Internal()
    {
        if(animator)
        {
            animator.SetTrigger("tFlourish");
        }
    }

    /// <summary>
    /// The speed goes to the animator and to a PetSound on the same object, and each is skipped
    /// when absent.
    /// </summary>
    public void SetSpeed(float speed)
    {
        if(animator)
        {
            animator.SetFloat(Animator_Speed_ID, speed);
        }
        if(petSound)
        {
            petSound.SetSpeed(speed);
        }
    }

    /// <summary>
    /// When eating is not allowed the call returns early, so the eat flag is never changed for that
    /// animal.
    /// </summary>
    public void SetEating(bool bEating)
    {
        if(!IsAllowedToEat())
        {
            return;
        }

        if(animator)
        {
            animator.SetBool(Animator_Eat_ID, bEating);
        }
    }

    public bool IsAllowedToEat()
    {
        return bAllowedToEat;
    }
}
