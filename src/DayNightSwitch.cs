/*
 * Toggles two groups of scene objects so that only the day group is active during day and only the
 * night group at night. It subscribes to the cycle's day and night events and applies the current
 * state once at start, because those events fire only on a change. Subscriptions are removed on
 * destroy.
 */
using UnityEngine;

/// <summary>
/// DayNightSwitch
/// Switches day visuals and nigh visuals
/// </summary>
public class DayNightSwitch : MonoBehaviour
{
    [SerializeField]
    private GameObject[] dayGameObjects;

    [SerializeField]
	private GameObject[] nightGameObjects;

    DayNightCycle nightCycle;

	private void Start()
	{
		nightCycle = DayNightCycle.Instance;
        if (nightCycle != null)
        {
            nightCycle.onDay.AddCallback(OnDay);
            nightCycle.onNight.AddCallback(OnNight);

            // Applies the current state immediately, because the events fire only on later
            // transitions.
            if (nightCycle.IsDayFast())
            {
                OnDay();
            }
            else
            {
                OnNight();
            }
        }
	}

	/// <summary>
	/// Unsubscribes so the cycle does not keep calling into a destroyed object.
	/// </summary>
	void OnDestroy()
	{
		//Remove binding after disabling object
        if (nightCycle != null)
        {
			nightCycle.onDay.RemoveCallback(OnDay);
			nightCycle.onNight.RemoveCallback(OnNight);
		}
	}

	void OnDay()
	{
		SetDay(true);
	}

	void OnNight()
	{
		SetDay(false);
	}

	void SetDay(bool bDay)
	{
        GameObject[] onObjects;
        GameObject[] offObjects;
        if (bDay)
        {
            onObjects = dayGameObjects;
            offObjects = nightGameObjects;
        }
        else
        {
            onObjects = nightGameObjects;
            offObjects = dayGameObjects;
        }

        // Null arrays and destroyed or empty entries are skipped; objects listed in both arrays
        // end up inactive because the off pass runs second.
        if (onObjects != null)
        {
            for (int i = 0; i < onObjects.Length; ++i)
            {
                GameObject onObject = onObjects[i];
                if (onObject)
                {
                    onObject.SetActive(true);
                }
            }
        }

        if (offObjects != null)
        {
            for (int i = 0; i < offObjects.Length; ++i)
            {
                GameObject offObject = offObjects[i];
                if (offObject)
                {
                    offObject.SetActive(false);
                }
            }
        }
    }
}
