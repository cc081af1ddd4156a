/*
 * Activates a set of GameObjects at night and deactivates them by day, following the DayNightCycle
 * singleton. On enable it applies the current phase at once and subscribes to the day and night
 * callbacks. On disable it unsubscribes and leaves the objects as they were.
 */
using UnityEngine;

public class EnableAtNight : MonoBehaviour
{
    [SerializeField]
    private GameObject[] gameObjects;

    private DayNightCycle dayNightCycle;

    /// <summary>
    /// Starts false, so a daytime OnEnable leaves the objects in their scene state until the first
    /// night enables them; the flag also makes repeated callbacks for the same phase do nothing.
    /// </summary>
    private bool bEnabledComponents;

    private void OnEnable()
    {
        dayNightCycle = DayNightCycle.Instance;
        if (dayNightCycle)
        {
            if (dayNightCycle.IsDayFast())
            {
                OnDay();
            }
            else
            {
                OnNight();
            }

            dayNightCycle.onDay.AddCallback(OnDay);
            dayNightCycle.onNight.AddCallback(OnNight);
        }
    }

    private void OnDisable()
    {
        if (dayNightCycle)
        {
            dayNightCycle.onDay.RemoveCallback(OnDay);
            dayNightCycle.onNight.RemoveCallback(OnNight);
        }
    }

    private void OnDay()
    {
        DisableComponents();
    }

    private void OnNight()
    {
        EnableComponents();
    }

    private void EnableComponents()
    {
        if (bEnabledComponents)
        {
            return;
        }

        bEnabledComponents = true;
        for (int i = 0; i < gameObjects.Length; i++)
        {
            // Null or destroyed entries are skipped.
            if (gameObjects[i])
            {
                gameObjects[i].SetActive(value: true);
            }
        }
    }

    private void DisableComponents()
    {
        if (!bEnabledComponents)
        {
            return;
        }

        bEnabledComponents = false;
        for (int i = 0; i < gameObjects.Length; i++)
        {
            if (gameObjects[i])
            {
                gameObjects[i].SetActive(value: false);
            }
        }
    }
}
