/*
 * At Awake, activates the listed objects when the current holiday matches this one, or always when
 * holiday is None, and deactivates them otherwise. The negative execution order runs this before
 * scripts on the default order.
 */
using UnityEngine;

[DefaultExecutionOrder(-10)]
public class HolidayObject : MonoBehaviour
{
    [SerializeField]
    private WobblyHoliday holiday;

    [SerializeField]
    private GameObject[] activesOnHoliday;

    private void Awake()
    {
        WobblyHoliday currentHoliday = WobblyHolidayScriptableObject.GetCurrentHoliday();

        SetActiveOnHoliday(currentHoliday == holiday || holiday == WobblyHoliday.None);
    }

    private void SetActiveOnHoliday(bool bActive)
    {
        if (activesOnHoliday != null)
        {
            foreach (var holidayObject in activesOnHoliday)
            {
                if (holidayObject)
                {
                    holidayObject.SetActive(bActive);
                }
            }
        }
    }
}
