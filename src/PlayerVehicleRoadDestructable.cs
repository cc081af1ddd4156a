/*
 * Turns health updates into visible road-vehicle damage and, at zero health, replaces the vehicle.
 * OnHealthUpdated reads the damage stage held by the base class and from it sets the body mesh,
 * smoke loops, speed multiplier, joint-piece visibility, hidden objects and whether the lights are
 * suppressed. While the vehicle is enabled, a per-frame coroutine swings the joint pieces from the
 * movement speed once the stage is past Fine. Two played-effect flags are shared with
 * OnVehicleReplacement and OnResetVehicle so that the one-shot effects fire once per damage cycle.
 * On the server, zero health starts a timer that spawns the destroyed prefab and then destroys
 * this vehicle.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

/// <summary>
/// Vehicle destructable in which the body will exist in 3 stages and objects will fall off when reaching certain damage thresholds.
/// Vehicle will replaced with a destroyes prefab when destroyed and catch aligh.
/// </summary>
public class PlayerVehicleRoadDestructable : PlayerVehicleDestructable
{
	/// <summary>
	/// Seconds the server waits after health reaches zero before it swaps in the destroyed prefab
	/// or removes the vehicle.
	/// </summary>
	private const float TimeTillExplodeWhenOnFire = 6;

	/// <summary>
	/// Each piece is initialised in Awake, reset on vehicle reset, given its visibility on every
	/// health update and swung every frame while the stage is not Fine.
	/// </summary>
	[SerializeField] private VehicleRoadDestructableJointPiece[] jointPieces = null;
	[SerializeField] private BaseParticleInstance damagedSmokeParticle = null;
	[SerializeField] private BaseParticleInstance veryDamagedSmokeParticle = null;
	[SerializeField] private BaseParticleInstance destroyedSmokeParticle = null;

	[SerializeField] private BaseParticleInstance[] bodyDamagedParticleOneShots = null;
	[SerializeField] private BaseParticleInstance[] jointFallenParticleOneShots = null;
	[SerializeField] private MeshFilter bodyFilter = null;
	[SerializeField] private Mesh fineBodyMesh = null;
	[SerializeField] private Mesh damagedBodyMesh = null;
	
	[SerializeField] private VehicleRoadDestructableMeshChange[] externalDamgeMeshes = null;
	/// <summary>
	/// FMOD event played through the road sound component when the body switches to the damaged
	/// mesh; an empty value skips the sound.
	/// </summary>
	[SerializeField, FMODUnity.EventRef] private string damagedMeshChangeSound = "event:/Vehicles/Vehicle_BodyDamaged_Small";
	[SerializeField] private AssetReference destroyedVehiclePrefab = null;

	[SerializeField] private GameObject[] hideWhenJointsFallOff = null;
	[SerializeField] private GameObject[] hideWhenBodyIsDamaged = null;

	private PlayerVehicleRoadMovement roadMovement = null;
	private PlayerVehicleRoadSound roadSound = null;
	private PlayerVehicleRoadLight roadLight = null;
	private Coroutine onFireCoroutine = null;
	private Coroutine updateVehicleCoroutine = null;

	private bool bDisabledLights = false;
	/// <summary>
	/// These two flags limit their one-shot effects to one play per damage cycle; they are copied
	/// to a replacement vehicle and cleared by OnResetVehicle.
	/// </summary>
	private bool bPlayedBodyDamagedParticleOneShots = false;
	private bool bPlayedJointFallenParticleOneShots = false;

	public Action<PlayerVehicleDestructable, HawkNetworkBehaviour> onServerDestructableVehicleReplaced = null;
	public Action<bool> onVehicleMeshDamagedChanged = null;

	protected override void Awake() {
		base.Awake();

		//Init vehicle joint pieces
		for (int iJointPiece = 0; iJointPiece < jointPieces.Length; iJointPiece++) {
			jointPieces[iJointPiece].Initalize();
		}
	}

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		roadMovement = GetComponent<PlayerVehicleRoadMovement>();
		roadLight = GetComponent<PlayerVehicleRoadLight>();
		roadSound = GetComponent<PlayerVehicleRoadSound>();
	}

	protected override void OnVehicleReplacement(PlayerVehicleDestructable replacement) {
		base.OnVehicleReplacement(replacement);

		//Transfer over if we have played our vfx
		PlayerVehicleRoadDestructable playerVehicleRoadDestructable = replacement as PlayerVehicleRoadDestructable;
		// Only another road destructable can receive the flags, so a replacement of that type does
		// not replay effects that have already played.
		if (playerVehicleRoadDestructable) {
			playerVehicleRoadDestructable.bPlayedBodyDamagedParticleOneShots = bPlayedBodyDamagedParticleOneShots;
			playerVehicleRoadDestructable.bPlayedJointFallenParticleOneShots = bPlayedJointFallenParticleOneShots;
		}
	}

	void OnDestroy() {
		//Stop any damaged pfx we where playing
		damagedSmokeParticle.StopAndClear();
		veryDamagedSmokeParticle.StopAndClear();
		destroyedSmokeParticle.StopAndClear();
	}

	protected override void OnResetVehicle()
	{
		base.OnResetVehicle();

		//Reset joint pieces
		for (int iJointPiece = 0; iJointPiece < jointPieces.Length; iJointPiece++) {
			jointPieces[iJointPiece].Reset();
		}

		//Reset played effects
		bPlayedBodyDamagedParticleOneShots = false;
		bPlayedJointFallenParticleOneShots = false;
	}

	protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
	{
		base.OnVehicleEnabledChanged(bVehicleEnabled);

		if (bVehicleEnabled)
		{
			//Update sound
			if (roadSound)
				roadSound.SetDamage(GetHealth());

			// The null check stops repeated enable events from starting a second coroutine;
			// disabling clears the field so that a later enable starts a fresh one.
			if (updateVehicleCoroutine == null)
				updateVehicleCoroutine = StartCoroutine(UpdateVehicle());
		} else {
			if (updateVehicleCoroutine != null)
				StopCoroutine(updateVehicleCoroutine);

			updateVehicleCoroutine = null;
		}
	}

	IEnumerator UpdateVehicle () {
		while(true) {
			//Wait 1 frame
			yield return null;

			// Joint pieces only move once the vehicle has left the Fine stage; the coroutine keeps
			// running either way, so a later health update needs no restart.
			if (currentDestructableStage != RoadDestructableStage.Fine)
				UpdateJointPieces();
		}
	}
	
	private void UpdateJointPieces() {
		float currentVelocity = roadMovement.GetCurrentSpeed();
		float direction = Mathf.Sign(currentVelocity);
		// Gravity pull scaled by frame time; with a gravity y of -9.81 and a 1/60 s frame this
		// comes to about 2.45.
		float gravity = -Physics.gravity.y * Time.deltaTime * 15;

		//Convert velocity into spin velocity
		currentVelocity = Mathf.Abs(currentVelocity);
		// Speeds below 10 in magnitude give no spin. For example, at speed 20 the direction is 1,
		// and 20 - 10 = 10, times 1, leaves 10.
		if (currentVelocity < 10)
			currentVelocity = 0;
		else
		{
			currentVelocity -= 10 * direction;
			currentVelocity *= direction;
		}


		// Negated spin per frame: the 10 above at 1/60 s gives -2.5, and values under 0.1 in
		// magnitude are then set to zero.
		float angularSpin = -currentVelocity * Time.deltaTime * 15;

		//Apply degrad
		if (Mathf.Abs(angularSpin) < 0.1f)
			angularSpin = 0;

		//Update joint pieces
		for (int iJointPiece = 0; iJointPiece < jointPieces.Length; iJointPiece++) {
			jointPieces[iJointPiece].Update(angularSpin, gravity);
		}
	}

	protected override void OnHealthUpdated(short health)
	{
		base.OnHealthUpdated(health);

		//Update sound
		if (roadSound)
			roadSound.SetDamage(health);

		//Figure out pfx on new damage stage
		bool bDamaged = false;
		bool bVeryDamaged = false;
		bool bDestroyed = false;
		Mesh bodyMesh = null;

		// Each stage picks the body mesh, the smoke loop and the speed multiplier: full speed up
		// to Damaged, 0.8 when VeryDamaged and 0.6 when Destroyed. Only Fine keeps the fine mesh.
		switch(currentDestructableStage)
		{
			case RoadDestructableStage.Fine:
                bodyMesh = fineBodyMesh;
                roadMovement.SetDamageSpeedMul(1.0f);
                break;

			case RoadDestructableStage.MinorDamaged:
                bodyMesh = damagedBodyMesh;
                roadMovement.SetDamageSpeedMul(1.0f);
                break;

			case RoadDestructableStage.Damaged:
                bodyMesh = damagedBodyMesh;
				bDamaged = true;
                roadMovement.SetDamageSpeedMul(1.0f);
                break;

			case RoadDestructableStage.VeryDamaged:
                bodyMesh = damagedBodyMesh;
				bVeryDamaged = true;
                roadMovement.SetDamageSpeedMul(0.8f);
                break;

			case RoadDestructableStage.Destroyed:
                bodyMesh = damagedBodyMesh;
				bDestroyed = true;
                roadMovement.SetDamageSpeedMul(0.6f);
                break;
		}

		//Figure out joint pieces
		bool bJointsTiedTogether = currentDestructableStage <= RoadDestructableStage.MinorDamaged && currentDestructableStage > RoadDestructableStage.Damaged;

		//Update joint pieces
		for (int iJointPiece = 0; iJointPiece < jointPieces.Length; iJointPiece++) {
			jointPieces[iJointPiece].SetVisible(bJointsTiedTogether);
		}

		//Should the joint collider be active
		bool bJointFallenOffBus = !bJointsTiedTogether && (currentDestructableStage != RoadDestructableStage.Fine);

		// The joint-fallen one-shots play on the first update that finds the joints off, and the
		// flag stops later updates from replaying them.
		if (bJointFallenOffBus && !bPlayedJointFallenParticleOneShots) {
			bPlayedJointFallenParticleOneShots = true;

			//Play joint fallen pfxs
			for (int iParticle  = 0; iParticle < jointFallenParticleOneShots.Length; iParticle++) {
				jointFallenParticleOneShots[iParticle].PopPlayPush();
			}
		}

		//Hide objects when joints fall off
		if (hideWhenJointsFallOff != null)
			for (int iGameObject = 0; iGameObject < hideWhenJointsFallOff.Length; iGameObject++)
				hideWhenJointsFallOff[iGameObject].SetActive(!bJointFallenOffBus);

		//Smoke particles
		damagedSmokeParticle.SetPlaying(bDamaged);
		// All three smoke loops are set on every update, and at most one of the three flags is
		// true for any stage, so at most one loop plays.
		veryDamagedSmokeParticle.SetPlaying(bVeryDamaged);
		destroyedSmokeParticle.SetPlaying(bDestroyed);

		//Set mesh
		bool bMeshChanged = bodyFilter.sharedMesh != bodyMesh;
		// The old mesh is compared before it is replaced, so the external damage meshes, listeners
		// and change sound react only to an actual switch and not to every health update.
		bodyFilter.sharedMesh = bodyMesh;

		bool bMeshIsDamaged = bodyMesh == damagedBodyMesh;
		
		//Should we update external meshes?
		if (bMeshChanged) {
			//Update external damage meshes
			if (externalDamgeMeshes != null) {
				for (int iMesh = 0; iMesh < externalDamgeMeshes.Length; iMesh++) {
					externalDamgeMeshes[iMesh].SetDamaged(bMeshIsDamaged);
				}
			}

			//Update any listeners
			if (onVehicleMeshDamagedChanged != null)
				onVehicleMeshDamagedChanged(bMeshIsDamaged);
		}

		//Body is damaged
		if (bMeshIsDamaged) {
			//Play damaged mesh change sound
			if (bMeshChanged && !string.IsNullOrEmpty(damagedMeshChangeSound) && roadSound)
				roadSound.PlayOneShot(damagedMeshChangeSound);

			//Should we turn off lights?
			if (!bDisabledLights) {
				// The flag makes DisableLights run once per damaged period with this component as
				// the handle, which pairs it with the single EnableLights call made when the body
				// returns to the fine mesh.
				bDisabledLights = true;

				if (roadLight)
					roadLight.DisableLights(this);
			}

			//Play one shot
			if (!bPlayedBodyDamagedParticleOneShots) {
				bPlayedBodyDamagedParticleOneShots = true;

				//Play shot
				if (bodyDamagedParticleOneShots != null) {
					for(int iParticle = 0; iParticle < bodyDamagedParticleOneShots.Length; iParticle++) {
						bodyDamagedParticleOneShots[iParticle].PopPlayPush();
					}
				}
			}
		} else if (bDisabledLights) {
			bDisabledLights = false;

			if (roadLight)
				roadLight.EnableLights(this);
		}

		//Hide objects when body is damaged
		if (hideWhenBodyIsDamaged != null)
			for (int iGameObject = 0; iGameObject < hideWhenBodyIsDamaged.Length; iGameObject++)
				hideWhenBodyIsDamaged[iGameObject].SetActive(!bMeshIsDamaged);

		//Begin fire
		if (health == 0 && onFireCoroutine == null && networkObject.IsServer()) {
			// Fire starts only on the server, at exactly zero health, and only while no fire
			// coroutine exists, so repeated zero-health updates do not restart the timer.
			onFireCoroutine = StartCoroutine(OnFire());
		}
	}

	IEnumerator OnFire () {
		yield return new WaitForSeconds(TimeTillExplodeWhenOnFire);

		PlayerVehicle playerVehicle = GetComponent<PlayerVehicle> ();

		if (playerVehicle) {

			//Replace with destroyed version
			if (destroyedVehiclePrefab.RuntimeKeyIsValid ()) {
				// The destroyed vehicle spawns at this vehicle's position and rotation. In the
				// callback, occupants are transferred and listeners receive both vehicles; this
				// vehicle is destroyed even when the callback gets no object.
				NetworkPrefab.SpawnNetworkPrefab (destroyedVehiclePrefab, delegate (HawkNetworkBehaviour networkObject) {
					if (networkObject) {
						ActionEnterExitInteract destroyBase = GetComponent<ActionEnterExitInteract> ();
						ActionEnterExitInteract destroyedVehicleBase = networkObject.GetComponent<ActionEnterExitInteract> ();

						//Transfer what player is using it to the next vehcile
						ActionEnterExitInteract.Transfer (destroyBase, destroyedVehicleBase);

						if (onServerDestructableVehicleReplaced != null)
							onServerDestructableVehicleReplaced(this, networkObject);
					} 

					//Destroy this vehicle
					playerVehicle.DestroyGameObject();
				}, transform.position, transform.rotation);
			} else
			//It doesn't have a exploded version, just destroy it
			{
				playerVehicle.DestroyGameObject ();
			}
		}
	}
}
