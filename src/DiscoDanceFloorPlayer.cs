/*
 * One serialized dance-floor slot with a camera, spawn point and grid; it is free while no
 * controller uses it.
 */
using System;
using UnityEngine;

[Serializable]
public class DiscoDanceFloorPlayer
{
	public Transform cameraTransform;

	public PlayerCharacterSpawnPoint spawnPoint;

	public DiscoDanceFloorGrid grid;

	[NonSerialized]
	public PlayerController controllerInUse;

	public bool IsFree()
	{
		return !controllerInUse;
	}
}
