/*
 * On the server only, toggles a conveyor belt on and off without end, waiting a new random time
 * between the minimum and maximum seconds before each toggle. Clients never start the coroutine.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Switches the conveyor belt on and off at random intervals on the server
/// </summary>
[DisallowMultipleComponent]
public class ConveyorBeltSwitcher : HawkNetworkSubBehaviour
{
    [SerializeField] [Range(0.5f, 20f)] private float randomIntervalMin = 1f;
    [SerializeField] [Range(0.5f, 20f)] private float randomIntervalMax = 1f;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if (networkObject.IsServer())
        {
            StartCoroutine(ServerUpdate());
        }
    }

    private IEnumerator ServerUpdate()
    {
        float interval = GetNextInterval();
        float time = Time.time;
        ConveyorBeltPlatform conveyorBeltPlatform = GetComponent<ConveyorBeltPlatform>();
        while (true)
        {
            yield return null;
            // Checked once per frame. With an interval of 2.5 s, for example, the toggle happens
            // on the first frame at least 2.5 s after the last one, and the timer restarts from
            // that frame.
            if (Time.time - time >= interval)
            {
                time = Time.time;
                interval = GetNextInterval();
                conveyorBeltPlatform.SetIsOn(!conveyorBeltPlatform.IsOn());
            }
        }
    }

    private float GetNextInterval()
    {
        return Random.Range(randomIntervalMin, randomIntervalMax);
    }
}
