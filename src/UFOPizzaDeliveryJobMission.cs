/*
 * Pizza delivery job driven by an animator that runs only on the server. PauseAnimation stops the
 * animator unless the job has finished or a ragdoll overlaps the trigger, and a ragdoll entering
 * the trigger resumes it. Ending the job plays the End trigger, and the base teardown waits until
 * FinalizeDestroyJob is called.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class UFOPizzaDeliveryJobMission : PizzaDeliveryJobMission
{
    //Components
    [SerializeField] private ColliderTriggerDetection triggerEvent;
    private Animator ufoAnimator;

    //Values
    private LayerMask ragdollLayer;

    /// <summary>
    /// Set by DestoryJob, so PauseAnimation can no longer freeze the departure.
    /// </summary>
    private bool bJobFinished;

    protected override void Awake()
    {
        base.Awake();

        //Components
        ufoAnimator = GetComponent<Animator>();

        //Values
        ragdollLayer = LayerMask.NameToLayer("Ragdoll");

        //Trigger event
        if (triggerEvent)
        {
            triggerEvent.onTriggerEnter.AddListener(OnTriggerEventEntered);
        }

        //Animator
        if (ufoAnimator)
        {
            // The animator starts off, and NetworkStart turns it on only on the server.
            ufoAnimator.enabled = false;
        }
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            if (ufoAnimator)
            {
                ufoAnimator.enabled = true;
            }
        }
    }

    public override void ServerJobStarted()
    {
        base.ServerJobStarted();
    }

    protected override void DestoryJob()
    {
        bJobFinished = true;
        // Turned off as the base teardown does, so the finished job is not failed again ("No
        // Players") on every frame while the UFO flies off.
        enabled = false;

        if (ufoAnimator)
        {
            ufoAnimator.enabled = true;
            // The base DestoryJob is not called here. FinalizeDestroyJob runs it later.
            ufoAnimator.SetTrigger("End");
        }
    }

    //Animation section
    public void FinalizeDestroyJob()
    {
        // Runs the base teardown that DestoryJob skipped.
        base.DestoryJob();
    }

    public void PauseAnimation()
    {
        if (bJobFinished)
        {
            return;
        }

        // Pausing is refused while any ragdoll overlaps the trigger, so the UFO keeps moving while
        // one is inside.
        if (triggerEvent)
        {
            Collider[] colliders = triggerEvent.GetOverlappingColliders().ToArray();
            for (int x = 0; x < colliders.Length; x++)
            {
                Collider collider = colliders[x];

                if (collider != null)
                {
                    if (collider.gameObject.layer == ragdollLayer)
                    {
                        return;
                    }
                }
            }
        }

        if (ufoAnimator)
        {
            ufoAnimator.enabled = false;
        }
    }

    public void ResumeAnimation()
    {
        if (ufoAnimator)
        {
            ufoAnimator.enabled = true;
        }
    }

    //Trigger detection
    private void OnTriggerEventEntered(ColliderTriggerDetection triggerDetection, Collider collider)
    {
        // ragdollLayer holds a layer index from NameToLayer, compared directly with
        // gameObject.layer.
        if (collider.gameObject.layer == ragdollLayer)
        {
            ResumeAnimation();
        }
    }
}
