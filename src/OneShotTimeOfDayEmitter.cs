using FMODUnity;
using UnityEngine;

/// <summary>
/// Plays a one-shot sound once per in-game day when the day/night time first reaches timeTrigger,
/// in the 0 to 360 range.
/// </summary>
public class OneShotTimeOfDayEmitter : MonoBehaviour
{
    [SerializeField][EventRef]
    private string sound;
    [SerializeField][Range(0.0f, 360.0f)]
    private float timeTrigger;
    [SerializeField][HawkReadOnly]
    private string timeString;

    private float previousTimeTrigger;
    private bool bPlayed;

    private void Awake()
    {
        if (DayNightCycle.Instance)
        {
            previousTimeTrigger = DayNightCycle.Instance.GetTimeOfDay();
            // Starting after the trigger marks today as done, so the sound waits for the next day
            // instead of firing at once.
            if (previousTimeTrigger > timeTrigger)
            {
                // Already past the time trigger, if we go past midnight we don't want this to play until next day
                bPlayed = true;
            }
        }
    }

    private void OnValidate()
    {
        // Update the time string in the editor
        timeString = DayNightCycle.CalculateTimeString(timeTrigger);
    }

    private void OnEnable()
    {
        if (DayNightCycle.Instance)
        {
            DayNightCycle.Instance.onDayNightTimeUpdated += OnTimeOfDayUpdated;
            DayNightCycle.Instance.onNextDay += OnNextDay;
        }
    }

    private void OnDisable()
    {
        // InstanceExists is checked so unsubscribing during teardown does not touch a singleton
        // that is already gone.
        if (DayNightCycle.InstanceExists)
        {
            DayNightCycle.Instance.onDayNightTimeUpdated -= OnTimeOfDayUpdated;
            DayNightCycle.Instance.onNextDay -= OnNextDay;
        }
    }

    private void OnTrigger()
    {
        RuntimeManager.PlayOneShot(sound, this.transform.position);
    }

    private void OnTimeOfDayUpdated(float timeOfDay)
    {
        // Detect if we crossed the time trigger this update
        if (!bPlayed)
        {
            // Together these pass whenever the previous time differs from the trigger, so the
            // check rests on timeOfDay reaching it.
            if (previousTimeTrigger < timeTrigger ||                                    // Went forwards in time across trigger
                    previousTimeTrigger > timeTrigger)                                  // Went backwards in time across trigger
            {
                if (timeOfDay >= timeTrigger)
                {
                    bPlayed = true;

                    OnTrigger();
                }
            }
        }

        // Kept every update, even after playing, so the next crossing compares against the latest
        // time.
        previousTimeTrigger = timeOfDay; 
    }

    private void OnNextDay(int dayNum)
    {
        // Re-arms the cue for the new day.
        bPlayed = false;
    }
}
