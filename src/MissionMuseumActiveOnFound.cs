/*
 * Shows or hides a set of objects to match a museum completion state, and plays a one-shot sound
 * the first time completion happens.
 */
using UnityEngine;
using FMODUnity;

public class MissionMuseumActiveOnFound : MissionMuseumRequiredBase
{
    [SerializeField] GameObject[] objectsToSetActive = null;
    [SerializeField, EventRef]
    string onCompleteSound = "event:/UI/UI_AddObjectToMuseum";

    protected override void OnComplete(bool bComplete, bool bPreviouslyCompleted)
    {
        for (int i = 0; i < objectsToSetActive.Length; ++i)
        {
            if (objectsToSetActive[i])
            {
                objectsToSetActive[i].SetActive(bComplete);
            }
        }

        // The sound plays only on a new completion, not when an already completed state is applied
        // again.
        if (!bPreviouslyCompleted && !string.IsNullOrEmpty(onCompleteSound))
        {
            RuntimeManager.PlayOneShot(onCompleteSound);
        }
    }
}
