/*
 * Swaps two object groups by time of day. Inside the window onObjects are enabled and offObjects
 * disabled; outside it the roles reverse. The locals shadow the fields so one pair of loops
 * handles both cases, and a null array is skipped.
 */
using UnityEngine;

public class TimeOfDayObjectSwitch : TimeOfDayObject
{
    [SerializeField] GameObject[] onObjects;
    [SerializeField] GameObject[] offObjects;

    protected override void SetObjectActive(bool bActive)
    {
        GameObject[] onObjects = null;
        GameObject[] offObjects = null;
        if (bActive)
        {
            onObjects = this.onObjects;
            offObjects = this.offObjects;
        }
        else
        {
            onObjects = this.offObjects;
            offObjects = this.onObjects;
        }

        if(onObjects != null)
        for (int i = 0; i < onObjects.Length; ++i)
        {
            onObjects[i].SetActive(true);
        }

        if(offObjects != null)
        for (int i = 0; i < offObjects.Length; ++i)
        {
            offObjects[i].SetActive(false);
        }
    }
}
