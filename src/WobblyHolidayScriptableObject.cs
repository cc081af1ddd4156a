using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.ResourceManagement.AsyncOperations;

[CreateAssetMenu(fileName = "WobblyHolidayData", menuName = "ScriptableObjects/Data/WobblyHolidayData", order = 1)]
public class WobblyHolidayScriptableObject : ScriptableObject
{
    // Public 
    public static WobblyHoliday GetCurrentHoliday()
    {
        // Find the instance of the scriptable object in the resources folder
        if (!instance)
        {
            // Cached in a static after the first successful load. While the asset is missing,
            // every call retries the load and logs an error.
            instance = Resources.Load<WobblyHolidayScriptableObject>(PATH);
        }

        // Get the holiday var of the scriptableobject
        WobblyHoliday holiday;
        if (instance)
        {
            holiday = instance.currentHoliday;
        }
        else
        {
            // Throw error is it cannot be found
            Debug.LogError(typeof(WobblyHolidayScriptableObject).ToString() + " cannot be found at path: " + PATH);
            holiday = WobblyHoliday.Normal;
        }

        // Validate holiday to be 'Normal'
        if (holiday == 0)
        {
            // A zero value, as an unset enum field holds, is mapped to Normal.
            holiday = WobblyHoliday.Normal;
        }

        return holiday;
    }

    // Private
    [SerializeField] private WobblyHoliday currentHoliday = WobblyHoliday.Normal;

    private static string PATH = "ScriptableObject/Data/WobblyHolidayData";
    private static WobblyHolidayScriptableObject instance = null;
}
