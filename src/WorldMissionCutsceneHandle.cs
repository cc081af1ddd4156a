/*
 * Pairs an arbitrary handle object with the player controller it belongs to.
 */
using UnityEngine;

public class WorldMissionCutsceneHandle
{
	public object				handle;
	public PlayerController		playerController;

	public					WorldMissionCutsceneHandle(object handle, PlayerController playerController)
	{
		this.handle = handle;
		this.playerController = playerController;
	}
}
