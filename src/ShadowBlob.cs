/*
 * Enables a blob-shadow projector only when the saved graphics settings turn shadows off, and
 * checks again whenever settings are applied while enabled.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class ShadowBlob : MonoBehaviour
{
	[SerializeField]
	private Projector projector;

	private void OnEnable()
	{
		SaveGameManager.onApplySettings += OnApplySettings;
		OnApplySettings();
	}

	private void OnDisable()
	{
		SaveGameManager.onApplySettings -= OnApplySettings;
	}

	private void OnApplySettings()
	{
		SaveGraphicsData saveGraphicsData = SaveGameManager.Instance.GetGraphicsData();
		// Without graphics data, the projector keeps its current state.
		if(saveGraphicsData != null)
		{
			SetVisible(saveGraphicsData.shadows == ShadowQuality.Disable);
		}
	}

	private void SetVisible(bool bVisible)
	{
		if(projector != null)
		{
			projector.enabled = bVisible;
		}
	}
}
