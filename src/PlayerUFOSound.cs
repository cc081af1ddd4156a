/*
 * Plays the UFO's looping engine event, feeding it a speed measured from movement each physics
 * step and a tractor-beam flag, and plays one-shot landing gear sounds. The engine instance and
 * the speed coroutine exist only between SetEngineOn(true) and either SetEngineOn(false) or
 * disabling. Parameter IDs are looked up once, on the first parameter write while the engine
 * plays.
 */
using System;
using System.Collections;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

public class PlayerUFOSound : PlayerVehicleSound
{
	[SerializeField]
	[EventRef]
	private string engineSound = "event:/Vehicles/Engine_UFO";

	[SerializeField]
	[EventRef]
	private string gearUpSound = "event:/Vehicles/UFO_LandingGear_Up";

	[SerializeField]
	[EventRef]
	private string gearDownSound = "event:/Vehicles/UFO_LandingGear_Down";

	private EventInstance engineInstance;

	private PARAMETER_ID engineInstance_VehicleSpeed;

	private PARAMETER_ID engineInstance_TractorBeam;

	private bool bBeamOn;

	private bool bInit;

	private WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

	private Coroutine vehicleUpdateCoroutine;

	private void Initialize()
	{
		bool bAlreadyInit = this.bInit;
		if (!bAlreadyInit)
		{
			this.bInit = true;
			PARAMETER_DESCRIPTION parameterDescription;
			EventDescription eventDescription = RuntimeManager.GetEventDescription(this.engineSound);
			eventDescription.getParameterDescriptionByName("VehicleSpeed", out parameterDescription);
			this.engineInstance_VehicleSpeed = parameterDescription.id;
			eventDescription.getParameterDescriptionByName("TractorBeam", out parameterDescription);
			this.engineInstance_TractorBeam = parameterDescription.id;
		}
	}

	private void OnDisable()
	{
		bool bValid = this.engineInstance.isValid();
		if (bValid)
		{
			this.DestroyAudioEvent_Stop(this.engineInstance, STOP_MODE.IMMEDIATE);
			this.engineInstance.release();
		}
		if (this.vehicleUpdateCoroutine != null)
		{
			base.StopCoroutine(this.vehicleUpdateCoroutine);
			this.vehicleUpdateCoroutine = null;
		}
	}

	private IEnumerator VehicleUpdate()
	{
		Vector3 previousPosition = base.transform.position;
		for (;;)
		{
			yield return this.fixedUpdate;
			Vector3 position = base.transform.position;
			// Speed is distance per physics step × 100, so moving 0.05 units in a step sends 5.
			float distance = (position - previousPosition).magnitude;
			previousPosition = position;
			this.SetVehicleSpeed(distance * 100f);
		}
	}

	private void PlayGearUpSound()
	{
		RuntimeManager.PlayOneShotAttached(this.gearUpSound, base.gameObject);
	}

	private void PlayGearDownSound()
	{
		RuntimeManager.PlayOneShotAttached(this.gearDownSound, base.gameObject);
	}

	private void SetVehicleSpeed(float vehicleSpeed)
	{
		bool bValid = this.engineInstance.isValid();
		if (bValid)
		{
			this.Initialize();
			this.engineInstance.setParameterByID(this.engineInstance_VehicleSpeed, vehicleSpeed, false);
		}
	}

	public void SetEngineOn(bool bEngineOn)
	{
		bool bTurnOn = bEngineOn;
		if (bTurnOn)
		{
			bool bNotValid = !this.engineInstance.isValid();
			if (bNotValid)
			{
				// Created only if none is playing, so repeated calls do not stack instances.
				this.engineInstance = this.CreateAudioEvent(this.engineSound, true, true, true);
				this.engineInstance.start();
			}
			bool bNoCoroutine = this.vehicleUpdateCoroutine == null;
			if (bNoCoroutine)
			{
				this.vehicleUpdateCoroutine = base.StartCoroutine(this.VehicleUpdate());
			}
		}
		else
		{
			bool bValid = this.engineInstance.isValid();
			if (bValid)
			{
				this.DestroyAudioEvent_TriggerCue(this.engineInstance);
				this.engineInstance.release();
				// Clearing the handle lets the next SetEngineOn(true) create a new instance.
				this.engineInstance.clearHandle();
			}
			bool bHasCoroutine = this.vehicleUpdateCoroutine != null;
			if (bHasCoroutine)
			{
				base.StopCoroutine(this.vehicleUpdateCoroutine);
				this.vehicleUpdateCoroutine = null;
			}
		}
	}

	public void SetTractorBeamOn(bool bBeamOn)
	{
		bool bValid = this.engineInstance.isValid();
		// Ignored while the engine is off, so the event never receives beam changes made while it
		// is off.
		if (bValid)
		{
			this.Initialize();
			this.bBeamOn = bBeamOn;
			// Convert.ToSingle maps true to 1 and false to 0.
			this.engineInstance.setParameterByID(this.engineInstance_TractorBeam, Convert.ToSingle(bBeamOn), false);
		}
	}
}
