/*
 * Flashes red and blue emergency light renderers while the vehicle's horn is on, on top of the
 * base road-light behaviour. A horn-change event from PlayerVehicleRoadSound starts or stops a
 * per-frame coroutine that swaps materials every half second, alternating red-on/blue-off with
 * red-off/blue-on. Turning the horn off resets both sets to the inherited default material. The
 * light enable and disable overrides show or hide all red and blue renderers along with the base
 * lights.
 */
using UnityEngine;
using HawkNetworking;

public class PlayerVehicleEmergencyLight : PlayerVehicleRoadLight
{
	[SerializeField]
	private MeshRenderer[] redLightRenderers;

	[SerializeField]
	private MeshRenderer[] blueLightRenderers;

	[SerializeField]
	private Material redLightMaterial;

	[SerializeField]
	private Material blueLightMaterial;

	/// <summary>
	/// Looked up at network start; if it is missing, the horn event is never subscribed and the
	/// lights never flash.
	/// </summary>
	protected PlayerVehicleRoadSound vehicleSound;
	private bool bEmergencyLights;
	private float emergencyLightTime;
	private bool bLightSwitch;
	private Coroutine lightUpdateCoroutine;

	private const float EmergencyLightInterval = 0.5f;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		vehicleSound = GetComponent<PlayerVehicleRoadSound>();
		if (vehicleSound)
		{
			vehicleSound.onHornChanged += OnHornChanged;
		}
	}

	private void OnDisable()
	{
		// Drops the handle so a later horn-on starts a fresh LightUpdate instead of treating a
		// stale handle as running.
		lightUpdateCoroutine = null;
	}

	private System.Collections.IEnumerator LightUpdate()
	{
		while (true)
		{
			yield return null;

			// With a 0.5 s interval, each colour stays lit for half a second, giving one full
			// red-blue cycle per second.
			if ((Time.time - emergencyLightTime) >= EmergencyLightInterval)
			{
				emergencyLightTime = Time.time;
				bLightSwitch = !bLightSwitch;

				if (bLightSwitch)
				{
					SetRedLights(true);
					SetBlueLights(false);
				}
				else
				{
					SetRedLights(false);
					SetBlueLights(true);
				}
			}
		}
	}

	protected override void OnDisableLights()
	{
		base.OnDisableLights();

		if (redLightRenderers != null)
		{
			for (int i = 0; i < redLightRenderers.Length; i++)
			{
				if (redLightRenderers[i])
				{
					redLightRenderers[i].enabled = false;
				}
			}
		}

		if (blueLightRenderers != null)
		{
			for (int i = 0; i < blueLightRenderers.Length; i++)
			{
				if (blueLightRenderers[i])
				{
					blueLightRenderers[i].enabled = false;
				}
			}
		}
	}

	protected override void OnEnableLights()
	{
		base.OnEnableLights();

		if (redLightRenderers != null)
		{
			for (int i = 0; i < redLightRenderers.Length; i++)
			{
				if (redLightRenderers[i])
				{
					redLightRenderers[i].enabled = true;
				}
			}
		}

		if (blueLightRenderers != null)
		{
			for (int i = 0; i < blueLightRenderers.Length; i++)
			{
				if (blueLightRenderers[i])
				{
					blueLightRenderers[i].enabled = true;
				}
			}
		}
	}

	private void OnHornChanged(bool bHornOn)
	{
		bEmergencyLights = bHornOn;
		// Both sets go back to the default material on every change, so turning the horn off
		// leaves neither colour lit.
		SetRedLights(false);
		SetBlueLights(false);
		if (bEmergencyLights)
		{
			if (lightUpdateCoroutine == null)
			{
				lightUpdateCoroutine = StartCoroutine(LightUpdate());
			}
		}
		else
		{
			if (lightUpdateCoroutine != null)
			{
				StopCoroutine(lightUpdateCoroutine);
				lightUpdateCoroutine = null;
			}
		}
	}

	private void SetRedLights(bool bOn)
	{
		var mat = bOn ? redLightMaterial : defaultMaterial;
		// If the chosen material is unassigned, the renderers are left unchanged.
		if (mat)
		{
			for (int i = 0; i < redLightRenderers.Length; i++)
			{
				var renderer = redLightRenderers[i];
				if (renderer)
				{
					renderer.sharedMaterial = mat;
				}
			}
		}
	}

	private void SetBlueLights(bool bOn)
	{
		var mat = bOn ? blueLightMaterial : defaultMaterial;
		if (mat)
		{
			for (int i = 0; i < blueLightRenderers.Length; i++)
			{
				var renderer = blueLightRenderers[i];
				if (renderer)
				{
					renderer.sharedMaterial = mat;
				}
			}
		}
	}
}
