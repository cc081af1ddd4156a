using HawkNetworking;
using System.Collections;
using UnityEngine;
using FMODUnity;

/// <summary>
/// Manages vehicle double body rotation.
/// 
/// Rotates body to steve direction.
/// </summary>
public class PlayerVehicleRoadDoubleBody : HawkNetworkSubBehaviour {
	private enum BodySoundMode {
		None,
		Left,
		Right
	}

	[SerializeField] private Transform bodyTransform = null; //Transform of the body
	[SerializeField] private Transform[] wheelTransforms = null; //Wheel transforms

	[SerializeField, EventRef] private string bodyTurnSound = null; //Sound of body turning event

	private Coroutine updateWheelsCoroutine = null;
	private FMOD.Studio.EventInstance bodyRotateInstance = default;
	private BodySoundMode soundMode = BodySoundMode.None;

	private float localWheelSpin = 0;
	private float localWheelRotation = 0;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		PlayerVehicle playerVehicle = GetComponent<PlayerVehicle> ();
		OnVehicleEnabledChanged (playerVehicle.IsVehicleEnabled());
		playerVehicle.onVehicleEnabledChanged += OnVehicleEnabledChanged;
	}

	void OnDestroy() {
		if (bodyRotateInstance.isValid()) {
			bodyRotateInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			bodyRotateInstance.release();
		}
	}

	/// <summary>
	/// Without a body transform the coroutine ends at once, so neither the sound nor the wheels are
	/// updated.
	/// </summary>
	IEnumerator UpdateWheels() {
		PlayerVehicleRoadMovement movement = GetComponent<PlayerVehicleRoadMovement>();

		//If we don't have a body transform we don't need to worry about updating it
		if (bodyTransform) {
			while (true) {

				//Wait 1 frame
				yield return null;

				float currentSteerAngle = movement.GetCurrentSteerAngle();

				//Update sound
				UpdateSound(movement);

				//Rotate vehicle body
				localWheelRotation = Mathf.LerpAngle(localWheelRotation, currentSteerAngle, Time.deltaTime * 10);
				bodyTransform.localRotation = Quaternion.AngleAxis(localWheelRotation, Vector3.up);

				//Rotate wheels if we have any
				localWheelSpin = localWheelSpin + movement.GetCurrentSpeed() * Time.deltaTime * 10;
				if (wheelTransforms != null) {
					Quaternion spinRotation = Quaternion.AngleAxis(localWheelSpin, Vector3.right);
					for (int iWheel = 0; iWheel < wheelTransforms.Length; iWheel++) {
						wheelTransforms[iWheel].localRotation = spinRotation;
					}
				}
			}
		}
	}

	/// <summary>
	/// Steer angles inside ±1 count as centred. The sound restarts only when the mode changes, and
	/// it can still play on return to centre while the body is 10 degrees or more off.
	/// </summary>
	private void UpdateSound(PlayerVehicleRoadMovement movement) {
		//Work out what sound mode we should be on
		float steerAngle = movement.GetCurrentSteerAngle();

		BodySoundMode newBodySoundState = BodySoundMode.None;
		if (steerAngle > 1)
			newBodySoundState = BodySoundMode.Right;
        else if (steerAngle < -1)
            newBodySoundState = BodySoundMode.Left;
        else

            newBodySoundState = BodySoundMode.None;

		//Has the state changed?
		if (soundMode != newBodySoundState) {
			soundMode = newBodySoundState;

			//Release existing sound
			if (bodyRotateInstance.isValid()) {
				bodyRotateInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				bodyRotateInstance.release();
				bodyRotateInstance.clearHandle();
			}

			//Play new sound if we have one, or if the body is still turned far enough
			if (soundMode != BodySoundMode.None || Mathf.Abs(localWheelRotation) >= 10) {
				if (!string.IsNullOrEmpty(bodyTurnSound)) {
					bodyRotateInstance = RuntimeManager.CreateInstance(bodyTurnSound);
					RuntimeManager.AttachInstanceToGameObject(bodyRotateInstance, transform, (Rigidbody)null);
					bodyRotateInstance.start();
				}
			}
		}
	}

	/// <summary>
	/// Guards against starting a second coroutine; disabling stops the sound and resets the mode so
	/// the next change replays it.
	/// </summary>
	private void OnVehicleEnabledChanged(bool bVehicleEnabled) {
		//If the vehicle is disabled we need to stop playing our body turn sound
		if (bVehicleEnabled) {
			if (updateWheelsCoroutine != null)
				return;

			updateWheelsCoroutine = StartCoroutine(UpdateWheels ());

		} else {
			//Release sound
			if (bodyRotateInstance.isValid()) {
				bodyRotateInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				bodyRotateInstance.release();
				bodyRotateInstance.clearHandle();
			}

			//Reset
			soundMode = BodySoundMode.None;

			//Stop update wheels
			if(updateWheelsCoroutine != null)
				StopCoroutine(updateWheelsCoroutine);

			updateWheelsCoroutine = null;
		}
	}
}
