/*
 * Sets the materials of a road vehicle's head, brake and reverse lights and toggles night-only
 * objects according to engine state, time of day and tunnel presence. Engine, day/night and tunnel
 * callbacks all lead to UpdateLights, which treats being in a tunnel as night and calls OnNight or
 * OnDay; subclasses can override these and the engine hooks. Other components suppress the lights
 * through DisableLights and EnableLights with a handle: while any handle is held, every setter
 * refuses to turn a light on and the renderers stay disabled.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class PlayerVehicleRoadLight : HawkNetworkSubBehaviour {

	[Header("Default")]
	[SerializeField] protected Material defaultMaterial = null;

	[Header("Lights")]
	[SerializeField] private MeshRenderer[] brakeLightRenderers = null;

	[SerializeField] private MeshRenderer[] headLightRenderers = null;
	[SerializeField] private MeshRenderer[] reverseLightRenderers = null;

	[SerializeField] private Material brakeLightMaterial = null;
	[SerializeField] private Material brakeLightDimMaterial = null;

	[SerializeField] private Material headLightsMaterial = null;
	[SerializeField] private Material reverseLightsMaterial = null;

	[SerializeField] private GameObject[] nightObjects = null;

	protected PlayerVehicleRoad playerVehicleRoad = null;
	protected DayNightCycle dayNightCycle = null;
	protected TunnelComponent tunnelComponent = null;
	/// <summary>
	/// Last brake mode actually applied; OnNight and OnDay leave a Full brake light alone, so a day
	/// or night change does not dim a held brake.
	/// </summary>
	protected RoadVehicleBrakeLight currentBrakeLightMode = RoadVehicleBrakeLight.Off;

	/// <summary>
	/// Suppression handles; duplicates are kept, so each DisableLights call needs its own
	/// EnableLights call before the lights come back.
	/// </summary>
	private List<object> turnOffHandles = new List<object>();

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
	{
		playerVehicleRoad = GetComponent<PlayerVehicleRoad> ();

		tunnelComponent = GetComponentInChildren<TunnelComponent> ();

		//Player vehicle road
		if (playerVehicleRoad) {
			// Applies the current engine state before subscribing; day/night and tunnel are not
			// yet known here, so the UpdateLights call at the end applies the lights again once
			// they are.
			OnEngineStateChanged(playerVehicleRoad.IsEngineOn());
			playerVehicleRoad.onEngineStateChanged.AddCallback(OnEngineStateChanged);
		}

		//Day night cycle
		if (DayNightCycle.InstanceExists) {
			dayNightCycle = DayNightCycle.Instance;
		}

		//Tunnel component
		if (tunnelComponent) {
			tunnelComponent.onEnterTunnel.AddCallback (UpdateLights);
			tunnelComponent.onExitTunnel.AddCallback (UpdateLights);
		}

		if (dayNightCycle) {
			dayNightCycle.onDay.AddCallback (UpdateLights);
			dayNightCycle.onNight.AddCallback (UpdateLights);
		}

		UpdateLights ();
	}

	public void UpdateLights () {
		bool bNight = false;

		// With neither a day-night cycle nor a tunnel component, the vehicle is always treated as
		// day.
		if (dayNightCycle)
			bNight |= !dayNightCycle.IsDayFast ();
		
		if(tunnelComponent)
			bNight |= tunnelComponent.IsInTunnel ();

		if (bNight)
			OnNight ();
		else
			OnDay ();
	}

	protected virtual void OnNight()
    {
		//Turn on head lights and turn on night lights
		if (playerVehicleRoad.IsEngineOn()) {
			SetHeadLights(true);
			SetNightLights(true);

			// Unless the brake is held fully, SetBrakeLights(false) with the default engine-on
			// flag gives Dim at night but Off inside a tunnel by day, because the brake check asks
			// only the day-night cycle.
			if(currentBrakeLightMode != RoadVehicleBrakeLight.Full)
				SetBrakeLights(false);
		}
    }

	protected virtual void OnDay()
    {
		SetHeadLights(false);
		SetNightLights(false);

		//Update brake lights
		if (currentBrakeLightMode != RoadVehicleBrakeLight.Full)
			SetBrakeLights(false, playerVehicleRoad.IsEngineOn());
    }

	protected virtual void OnEngineStateChanged (bool bEngineOn) {
		if (bEngineOn)
			OnEngineOn ();
		else
			OnEngineOff ();
	}

	protected virtual void OnEngineOn()
    {
		UpdateLights();
    }

	protected virtual void OnEngineOff()
    {
		SetHeadLights(false);
		SetNightLights(false);

		//Set brake lights
		SetBrakeLights(false, false);

		//Set reverse lights
		SetReverseLights(false);
    }

	/// <summary>
	/// Does nothing for a handle that was never added. When the last handle is removed,
	/// UpdateLights runs first to set the materials, and then the renderers are enabled again.
	/// </summary>
	public void EnableLights (object handle) {

		//Remove turn off handle and check if we should reenable lights
		if (turnOffHandles.Remove (handle) && turnOffHandles.Count == 0) {
			
			//Set lights back to their proper state
			UpdateLights ();

			//Turn brake lights on and off
			for (int iBrakeLight = 0; iBrakeLight < brakeLightRenderers.Length; iBrakeLight++) {
				brakeLightRenderers [iBrakeLight].enabled = true;
			}

			for (int iHeadLight = 0; iHeadLight < headLightRenderers.Length; iHeadLight++) {
				headLightRenderers [iHeadLight].enabled = true;
			}

			for (int iReverseLight = 0; iReverseLight < reverseLightRenderers.Length; iReverseLight++) {
				reverseLightRenderers [iReverseLight].enabled = true;
			}

			//Trigger virtual method
			OnEnableLights ();
		}
	}

	/// <summary>
	/// Only the first handle does the work: it sets materials to default and disables every light
	/// renderer while the list is still empty, so the setters accept the change. Later handles are
	/// only recorded.
	/// </summary>
	public void DisableLights(object handle) {

		//Update lights when turning off
		if (turnOffHandles.Count == 0)
		{
			//Set lights to default material
			SetHeadLights (false);
			SetNightLights (false);
			SetBrakeLights (false, false);

			//Turn brake lights on and off
			for (int iBrakeLight = 0; iBrakeLight < brakeLightRenderers.Length; iBrakeLight++) {
				brakeLightRenderers [iBrakeLight].enabled = false;
			}

			//Turn head lights on and off
			for (int iHeadLight = 0; iHeadLight < headLightRenderers.Length; iHeadLight++) {
				headLightRenderers [iHeadLight].enabled = false;
			}

			//Turn reverse lights on and off
			for (int iReverseLight = 0; iReverseLight < reverseLightRenderers.Length; iReverseLight++) {
				reverseLightRenderers [iReverseLight].enabled = false;
			}

			//Trigger virtual method
			OnDisableLights ();
		}

		//Add to turnoff handle
		turnOffHandles.Add (handle);
	}

	protected virtual void OnEnableLights() {

	}

	protected virtual void OnDisableLights() {

	}

	protected virtual void OnDestroy() {
		if (dayNightCycle) {
			dayNightCycle.onDay.RemoveCallback (UpdateLights);
			dayNightCycle.onNight.RemoveCallback (UpdateLights);
		}

		if (tunnelComponent) {
			tunnelComponent.onEnterTunnel.RemoveCallback (UpdateLights);
			tunnelComponent.onExitTunnel.RemoveCallback (UpdateLights);
		}
	}

	//Methods
	public void SetReverseLights(bool bOn) {
		// Turning on is refused while suppressed, but turning off always goes through. A missing
		// material leaves the renderers unchanged.
		if (bOn && turnOffHandles.Count > 0)
			return;

		Material newMaterial = bOn ? reverseLightsMaterial : defaultMaterial;

		if (newMaterial) {
			for (int iLight = 0; iLight < reverseLightRenderers.Length; iLight++) {
				MeshRenderer renderer = reverseLightRenderers[iLight];

				if (renderer)
					renderer.sharedMaterial = newMaterial;
			}
		}
	}

	public void SetBrakeLights(bool bOn, bool bEngineOn = true) {
		RoadVehicleBrakeLight brakeLightMode;

		if (bOn)
			brakeLightMode = RoadVehicleBrakeLight.Full;
		else {
			// For example, not braking with the engine on gives Dim at night and Off by day; with
			// no day-night cycle, bIsDay is false, so the result is Dim.
			bool bIsDay = dayNightCycle && dayNightCycle.IsDayFast ();

			//Only enable brake lights (Dim) when the engine is on. In the day they will be off
			if (!bEngineOn || bIsDay) {
				brakeLightMode = RoadVehicleBrakeLight.Off;
			} 
			else {
				brakeLightMode = RoadVehicleBrakeLight.Dim;
			}
		}

		SetBrakeLights_Internal (brakeLightMode);
	}

	private void SetBrakeLights_Internal(RoadVehicleBrakeLight mode) {
		// A suppressed request for any mode other than Off returns before currentBrakeLightMode is
		// updated, so the remembered mode stays unchanged.
		if (mode != RoadVehicleBrakeLight.Off && turnOffHandles.Count > 0)
			return;

		currentBrakeLightMode = mode;

		Material newMaterial = null;
		switch(mode)
		{
			case RoadVehicleBrakeLight.Off:
				newMaterial = defaultMaterial;
				break;

			case RoadVehicleBrakeLight.Dim:
				newMaterial = brakeLightDimMaterial;
				break;

			case RoadVehicleBrakeLight.Full:
				newMaterial = brakeLightMaterial;
				break;
		}

		if (newMaterial) {
			for (int iLight = 0; iLight < brakeLightRenderers.Length; iLight++) {
				MeshRenderer renderer = brakeLightRenderers[iLight];

				if (renderer)
					renderer.sharedMaterial = newMaterial;
			}
		}
	}

	private void SetHeadLights(bool bOn) {
		if (bOn && turnOffHandles.Count > 0)
			return;

		Material newMaterial = bOn ? headLightsMaterial : defaultMaterial;

		if (newMaterial) {
			for (int iLight = 0; iLight < headLightRenderers.Length; iLight++) {
				MeshRenderer renderer = headLightRenderers[iLight];

				if (renderer)
					renderer.sharedMaterial = newMaterial;
			}
		}
	}

	private void SetNightLights(bool bOn) {
		if (bOn && turnOffHandles.Count > 0)
			return;

		for (int iNightLight = 0; iNightLight < nightObjects.Length; iNightLight++) {
			GameObject nightLight = nightObjects[iNightLight];

			if (nightLight)
				nightLight.SetActive(bOn);
		}
	}

}
