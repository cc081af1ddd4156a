/*
 * Network message holding one road vehicle's driving inputs and state flags, plus a local position
 * and a skid flag for each wheel. The constructor sizes both wheel arrays at two per axle, so
 * Deserialize fills arrays of that length and reads correctly only when both ends are built for
 * the same axle count. Serialize and Deserialize use the same order: flag mask, speed input, steer
 * input, then position and skid flag wheel by wheel.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class VehicleUpdate : IHawkMessage {
	public Vector3[] wheelPositions;
	public bool[] wheelSkidding;
	public float currentSteer;
	public bool bAccelerate;
	public bool bBrakeLight;
	public bool bReverse;
	public bool bHandBrake;
	public float currentSpeedInput;
	public bool bIsGrounded;

	public VehicleUpdate(PlayerVehicleRoadMovement roadMovement) {
		List<AxleInfo> axleInfo = roadMovement.GetAxleInfos ();

		//Init arrays
		wheelPositions = new Vector3 [axleInfo.Count * 2];
		wheelSkidding = new bool [axleInfo.Count * 2];

		//Copy over wheel positions
		for (int i = 0; i < axleInfo.Count; i++)
		{
			//Get wheel transforms
			Transform leftWheel = axleInfo[i].leftWheel.transform.GetChild(0);
			Transform rightWheel = axleInfo[i].rightWheel.transform.GetChild(0);

			//Copy over
			int arrayIndex = (i * 2);
			// Uses each wheel's first child; the left wheel takes the even slot and the right
			// wheel the next one, so axle 0 fills slots 0 and 1 and axle 1 fills slots 2 and 3.
			wheelPositions[arrayIndex] = leftWheel.localPosition;
			wheelPositions[arrayIndex + 1] = rightWheel.localPosition;
		}
	}

	public void Deserialize (HawkNetReader reader) {
		
		//Read mask
		reader.ReadMask (out bAccelerate, out bBrakeLight, out bReverse, out bIsGrounded, out bHandBrake, out _, out _, out _);

		//Read inputs
		currentSpeedInput = reader.ReadCompressedSingleInput();

		currentSteer = reader.ReadCompressedSingleInput();

		//Read positions and bools
		for (int iPosition = 0; iPosition < wheelPositions.Length; iPosition++) {
			wheelPositions[iPosition] = reader.ReadCompressedPosition ();
			wheelSkidding[iPosition] = reader.ReadBoolean ();
		}
	}

	public void Serialize (HawkNetWriter writer) {

		//Write mask
		writer.WriteMask (bAccelerate, bBrakeLight, bReverse, bIsGrounded, bHandBrake);

		//Write inputs
		writer.WriteCompressedInput(currentSpeedInput);

		writer.WriteCompressedInput(currentSteer);

		//Write position and bools
		for (int iPosition = 0; iPosition < wheelPositions.Length; iPosition++) {
			writer.WriteCompressedPosition (wheelPositions [iPosition]);
			writer.Write (wheelSkidding [iPosition]);
		}
	}
}
