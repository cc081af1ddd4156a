/*
 * Rotates a dial about local Z by a value clamped to [-1, 1] times angle, so 0.5 gives 33 degrees
 * with the default.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class JellyManBasementEngineRoomTempDial : MonoBehaviour
{
	[SerializeField] private Transform dialTransform;
	[SerializeField] private float angle = 66.0f;

	public void SetDialValue(float value)
	{
		value = Mathf.Clamp(value, -1.0f, 1.0f);

		if (dialTransform)
		{
			Vector3 eulerAngles = dialTransform.localEulerAngles;
			eulerAngles.z = value * angle;

			dialTransform.localEulerAngles = eulerAngles;
		}
	}

	public float GetMaxAngle()
	{
		return angle;
	}
}
