/*
 * Press T to start or stop one FMOD event instance, which is created and released through
 * WobblySoundRoomManager for the chosen sound room.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

public class TestFMODBug : MonoBehaviour
{
    [SerializeField]
    [EventRef]
    private string eventString;
    [SerializeField]
    private STOP_MODE stopMode;
    [SerializeField]
    private SoundRoom soundRoom;

    private EventInstance instance;
    /// <summary>
    /// Tracks whether this component started the instance, so each key press alternates between
    /// starting and stopping.
    /// </summary>
    private bool bActive;

	private void Update()
	{
        if (Input.GetKeyDown(KeyCode.T))
        {
            if (bActive)
            {
                // If the flag is set but the instance is no longer valid, nothing changes and the
                // next press does nothing either.
                if (instance.isValid())
                {
                    instance.stop(stopMode);

                    // Releases through the room manager, then clears the handle so isValid is
                    // false and a new instance can be created.
                    WobblySoundRoomManager.ReleaseInstance(soundRoom, instance);
                    instance.clearHandle();
                    bActive = false;
                }
            }
            else
            {
                // Needs a non-empty event path and no live instance.
                if (!instance.isValid() && !string.IsNullOrEmpty(eventString))
                {
                    instance = WobblySoundRoomManager.CreateInstance(soundRoom, eventString, 1f);
                    // The position is set once at start, so later movement of this object is not
                    // followed.
                    instance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                    instance.start();

                    bActive = true;
                }
            }
        }
    }
}
