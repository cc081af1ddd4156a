/*
 * Each frame, turns every assigned hour, minute and second hand to match the day-night cycle's
 * time, with each hand turning twelve times faster than the one above it.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class TownClock : MonoBehaviour
{
    [SerializeField] private Transform[] secondHands;
    [SerializeField] private Transform[] minuteHands;
    [SerializeField] private Transform[] hoursHands;

    private DayNightCycle dayNightCycle = null;

    private void Awake()
    {
        // The singleton is read only here, so if it is absent at Awake the clock stays frozen.
        dayNightCycle = DayNightCycle.Instance;
    }

    void Update()
    {
        if (!dayNightCycle)
        {
            return;
        }

        // All angles come from the hour angle: a time of day of 30 gives 240 degrees for the hour
        // hand, 2880 for the minute hand and 34560 for the second hand, and the last two land back
        // at 0 degrees.
        float hourAngle = (dayNightCycle.GetTimeOfDay() + 90f) * 2f;
        float minuteAngle = hourAngle * 12f;
        float secondAngle = minuteAngle * 12f;

        Quaternion hourRot = Quaternion.AngleAxis(hourAngle, Vector3.forward);
        for (int i = 0; i < hoursHands.Length; i++)
        {
            Transform hourHand = hoursHands[i];
            if (hourHand)
            {
                hourHand.localRotation = hourRot;
            }
        }

        Quaternion minuteRot = Quaternion.AngleAxis(minuteAngle, Vector3.forward);
        for (int i = 0; i < minuteHands.Length; i++)
        {
            Transform minuteHand = minuteHands[i];
            if (minuteHand)
            {
                minuteHand.localRotation = minuteRot;
            }
        }

        Quaternion secondRot = Quaternion.AngleAxis(secondAngle, Vector3.forward);
        for (int i = 0; i < secondHands.Length; i++)
        {
            Transform secondHand = secondHands[i];
            if (secondHand)
            {
                secondHand.localRotation = secondRot;
            }
        }
    }
}
