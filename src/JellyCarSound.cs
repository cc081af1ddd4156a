/*
 * Adds a wobble effect to the road vehicle sound while the engine runs. When the engine turns on,
 * a coroutine samples the wobble transform once per second. If it has turned at least 20 degrees
 * since the last recorded pose, the engine event's Wobble parameter is set to 1 for one frame and
 * then back to 0. Turning the engine off stops the coroutine.
 */
using System.Collections;
using FMOD.Studio;
using UnityEngine;


public class JellyCarSound : PlayerVehicleRoadSound
{
    [SerializeField]
    private Transform wobbleTransform;

    private Coroutine wobbleCoroutine;

    /// <summary>
    /// Adds nothing to the base behaviour; it only calls through.
    /// </summary>
    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    private IEnumerator UpdateWobblySound(EventInstance engineInstance)
    {
        Quaternion prev = wobbleTransform.localRotation;
        float time = Time.time;
        while(true)
        {
            yield return null;
            float elapsedTime = Time.time - time;
            // The pose is only recorded when the threshold is met, so slow drift adds up: 12
            // degrees and then a further 10 degrees crosses 20.
            if(elapsedTime >= 1)
            {
                time = Time.time;
                if(Quaternion.Angle(prev, wobbleTransform.localRotation) >= 20)
                {
                    prev = wobbleTransform.localRotation;
                    //Play sound
                    if(engineInstance.isValid())
                    {
                        engineInstance.setParameterByName("Wobble", 1);
                        yield return null;
                        engineInstance.setParameterByName("Wobble", 0);
                    }
                }
            }
        }
    }

    protected override void OnEngineTurnedOn(EventInstance engineInstance)
    {
        base.OnEngineTurnedOn(engineInstance);

        // Guards against a second coroutine if the engine-on event fires twice.
        if(wobbleCoroutine == null)
        {
            wobbleCoroutine = StartCoroutine(UpdateWobblySound(engineInstance));
        }
    }

    protected override void OnEngineTurnedOff(EventInstance engineInstance)
    {
        base.OnEngineTurnedOff(engineInstance);

        if(wobbleCoroutine != null)
        {
            StopCoroutine(wobbleCoroutine);
            // Clearing the handle lets the next engine start launch a fresh coroutine.
            wobbleCoroutine = null;
        }
    }
}
