/*
 * Holds lighting and fog settings for one area, set in the Unity inspector, and exposes each one
 * through a read-only getter. The class only stores these values. Applying them is left to
 * whatever code reads them.
 */
using UnityEngine;
using HawkNetworking;

public class AmbientTrigger : HawkNetworkBehaviour
{
	public Color GetAmbientColor()
	{
		return ambientColor;
	}

	public bool IsUseDayNightCycleLight()
	{
		return bUseDayNightCycleLight;
	}

	public bool IsOverrideFogDistance()
	{
		return bOverrideFogDistance;
	}

	public bool IsOverrideFogColor()
	{
		return bOverrideFogColor;
	}

	public Color GetOverrideFogColor()
	{
		return overrideFogColor;
	}

	public float GetOverrideFogDistance()
	{
		return overrideFogDistance;
	}

	public float GetOverrideFogBlend()
	{
		return overrideFogBlend;
	}

	public Light GetOverrideDirectionalLight()
	{
		return overrideDirectionalLight;
	}

	[SerializeField]
	private Color ambientColor = Color.white;
	[SerializeField]
	private bool bUseDayNightCycleLight = true;
	[SerializeField]
	private bool bOverrideFogDistance = false;
	[SerializeField]
	private bool bOverrideFogColor = false;
	[SerializeField]
	private Color overrideFogColor;
	[SerializeField]
	private float overrideFogDistance = 7000;
	[SerializeField]
	private float overrideFogBlend = 2f;
	[SerializeField]
	private Light overrideDirectionalLight;
}
