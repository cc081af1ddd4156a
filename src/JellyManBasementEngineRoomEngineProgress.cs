/*
 * Shows engine progress by scaling a transform along x.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class JellyManBasementEngineRoomEngineProgress : MonoBehaviour
{
	[SerializeField]
	private Transform progressTransform;

	public void SetProgress(float value)
	{
		// Out-of-range values clamp: 1.4 becomes 1 and -0.2 becomes 0.
		value = Mathf.Clamp01(value);
		if (progressTransform)
		{
			progressTransform.transform.localScale = new Vector3(value, 1f, 1f);
		}
	}
}
