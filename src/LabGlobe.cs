/*
 * Runs a server-side fire minigame on a globe. Play starts a coroutine that turns the touch button
 * off, lights every child BurningFlame, spins the globe and counts fires put out through the
 * flames' onTakenOut events. If all fires go out within playTime, each RewardData rewards the
 * players within playerRadius. Either way the flames are unsubscribed and stopped and the button
 * is turned back on. Each fire put out also sends a sound RPC to the owners of nearby players.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class LabGlobe : HawkNetworkBehaviour
{
    byte RPC_CLIENT_PLAY_FIRE_TAKEN_OUT_SOUND;

    [SerializeField]
    private float rotationSpeed;
    [SerializeField]
    private float playTime = 20;
    [SerializeField]
    private float playerRadius = 20;
    [SerializeField]
    private Transform globeTransform;
    [SerializeField]
    private Vector3 rotateAxis = Vector3.up;
    [SerializeField]
    private TouchButtonSet touchButton;
    [SerializeField, FMODUnity.EventRef]
    private string fireTakenOutSound = "event:/UI/UI_FireExtinguished";
    [SerializeField]
    private RewardData[] rewardDatas;


    /// <summary>
    /// Non-null while a round runs, so Play cannot start a second round at the same time.
    /// </summary>
    private Coroutine startMinigameCoroutine;

    /// <summary>
    /// Set to the flame count and decremented by OnTakenOut; with three flames, 3→2→1→0 ends the
    /// round with rewards on the next frame.
    /// </summary>
    private int firesBurning;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_FIRE_TAKEN_OUT_SOUND = networkObject.RegisterRPC(ClientPlayFireTakenOutSound);
    }

    public void Play()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        if (startMinigameCoroutine == null)
        {

            startMinigameCoroutine = StartCoroutine(StartMinigame());
        }
    }

    private IEnumerator StartMinigame()
    {
        if (!globeTransform)
        {
            yield break;
        }

        if (touchButton)
        {
            touchButton.SetOn(false);
        }

        float timer = Time.fixedTime;

        BurningFlame[] flames = GetComponentsInChildren<BurningFlame>();
        firesBurning = flames.Length;
        for (int i = 0; i < flames.Length; i++)
        {
            flames[i].StartFire();
            // Subscribing here means only flames found at round start can count toward the total.
            flames[i].onTakenOut += OnTakenOut;
        }

        while (Time.time - timer <= playTime)
        {
            yield return null;
            // Each frame adds deltaTime × rotationSpeed degrees about rotateAxis in local space;
            // at rotationSpeed 90 and 60 fps that is 1.5° per frame.
            globeTransform.rotation = globeTransform.rotation * Quaternion.AngleAxis(Time.deltaTime * rotationSpeed, rotateAxis);
            if (firesBurning <= 0)
            {
                List<PlayerController> playersInRange = GameInstance.Instance.GetPlayerControllersWithinRadius(transform.position, playerRadius, false);
                // A null reward array still ends the round early, just without rewards.
                if (rewardDatas == null)
                {
                    break;
                }

                foreach (RewardData rewardData in rewardDatas)
                {
                    rewardData.Reward(playersInRange);
                }

                break;
            }
        }

        for (int i = 0; i < flames.Length; i++)
        {
            // Unsubscribing first stops flames put out after the round from changing the counter.
            flames[i].onTakenOut -= OnTakenOut;
            flames[i].StopFire();
        }

        startMinigameCoroutine = null;

        if (touchButton)
        {
            touchButton.SetOn(true);
        }
    }

    private void OnTakenOut(BurningFlame flame)
    {
        firesBurning--;
        if (networkObject != null && networkObject.IsServer())
        {
            List<PlayerController> playersInRange = GameInstance.Instance.GetPlayerControllersWithinRadius(transform.position, playerRadius, false);
            for (int i = 0; i < playersInRange.Count; i++)
            {
                // Sent only to owners of players in range, so distant players do not hear it.
                networkObject.SendRPC(RPC_CLIENT_PLAY_FIRE_TAKEN_OUT_SOUND, playersInRange[i].networkObject.GetOwner());
            }
        }
    }

    private void ClientPlayFireTakenOutSound(HawkNetReader reader, HawkRPCInfo info)
    {
        FMODUnity.RuntimeManager.PlayOneShot(fireTakenOutSound, Vector3.zero);
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(transform.position, playerRadius);
    }
}
