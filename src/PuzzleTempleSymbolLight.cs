/*
 * Shows a symbol as lit or as failed for a set time, then returns it to its unlit look. The symbol
 * sound plays only for a normal lighting.
 */
using FMODUnity;
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleTempleSymbolLight : MonoBehaviour
{
    [SerializeField]
    [EventRef]
    private string sound = "event:/Objects/Temple/Objects_SimonSays_Snake";
    [SerializeField]
    private SoundRoom soundRoom = SoundRoom.Temple_SimonSays;

	[SerializeField]
	private GameObject litGameObject;
	[SerializeField]
	private GameObject unlitGameObject;
	[SerializeField]
	private GameObject failGameObject;
	[SerializeField]
	private char symbolKey;

	private Coroutine coroutine;

	public void SetLit(float litForSeconds, bool bFail)
	{
		// Stopping the pending TurnOff lets a new call restart the timer, so an earlier call
		// cannot cut it short.
		if(coroutine != null)
		{
			StopCoroutine(coroutine);
		}

		Set(true, bFail);

		coroutine = StartCoroutine(TurnOff(litForSeconds, bFail));
	}

	private void Set(bool bLit, bool bFail)
	{
		if (litGameObject)
		{
			litGameObject.SetActive(bLit && !bFail);
		}

		if (failGameObject)
		{
			failGameObject.SetActive(bLit && bFail);
		}

		if (unlitGameObject)
		{
			unlitGameObject.SetActive(!bLit);
		}

		if(bLit == true && bFail == false)
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, sound, transform.position);
        }
	}

	private IEnumerator TurnOff(float seconds, bool bFail)
	{
		yield return new WaitForSeconds(seconds);
		// With bLit false, bFail changes nothing: the lit and fail objects hide, the unlit one
		// shows and no sound plays.
		Set(false, bFail);
	}

    public char GetSymbolKey()
    {
        return this.symbolKey;
    }
}
