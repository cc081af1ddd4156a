/*
 * Plays the museum intro cutscene for nearby players the first time one of them enters the trigger
 * while the intro mission has not yet been played. The server detects the entry and sends
 * RPC_CLIENT_TRIGGER_INTRO to the entering player's owner. That client gathers the players within
 * playerRadius and runs Intro. Intro puts them into a cutscene, points their cameras at the
 * cameraFocus_MuseumGuy focus, plays the dialog and then restores each camera. OnPlayedDialogIndex
 * hooks into the dialog to show the artifact, and cutsceneCoroutine stops a second intro from
 * starting while one is running.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class WobblyIslandMusumIntro : HawkNetworkBehaviour
{
	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (this.colliderTrigger)
		{
			this.colliderTrigger.onTriggerEnter.AddListener(new UnityEngine.Events.UnityAction<ColliderTriggerEvent, Collider>(this.OnColliderTriggerEnter));
		}
		if (this.artifactToShow)
		{
			// The artifact stays hidden until the dialog reveals it.
			this.artifactToShow.SetActive(false);
		}
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		this.RPC_CLIENT_TRIGGER_INTRO = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientTriggerIntro));
	}

	private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider other)
	{
		if (this.networkObject == null || !this.networkObject.IsServer())
		{
			return;
		}
		PlayerCharacter playerCharacter = UnityExtensions.GetComponentElseParent<PlayerCharacter>(other);
		if (playerCharacter)
		{
			// Ignores repeat entries by the same character within half a second.
			if (this.previousCharacter == playerCharacter && Time.time - this.time <= 0.5f)
			{
				return;
			}
			this.previousCharacter = playerCharacter;
			this.time = Time.time;
			this.networkObject.SendRPC(this.RPC_CLIENT_TRIGGER_INTRO, playerCharacter.GetPlayerController().networkObject.GetOwner(), new object[]
			{
				playerCharacter.GetPlayerController().networkObject.GetNetworkID()
			});
		}
	}

	private IEnumerator Intro(WorldMissionWobblyIslandMuseumIntro museumIntro, List<PlayerController> controllers)
	{
		List<CameraFocus> previousCameras = new List<CameraFocus>();
		for (int i = 0; i < controllers.Count; i++)
		{
			// If any player is already in a cutscene the intro is abandoned, and players earlier
			// in the list have their cutscene stopped again.
			if (controllers[i] && UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(controllers[i]))
			{
				for (int m = 0; m < i; m++)
				{
					UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, controllers[m]);
				}
				// StartCoroutine runs the body synchronously up to the first yield. Waiting one
				// frame here lets ClientTriggerIntro store the handle first, so the handle does
				// not overwrite the null written next.
				yield return null;
				this.cutsceneCoroutine = null;
				yield break;
			}
			UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers[i], false, false);
		}
		if (this.cameraFocus_MuseumGuy)
		{
			for (int j = 0; j < controllers.Count; j++)
			{
				CameraFocus previousCamera = null;
				if (controllers[j])
				{
					previousCamera = controllers[j].GetCurrentCameraFocus();
					controllers[j].SetOwnerCameraFocus(this.cameraFocus_MuseumGuy, true);
				}
				// A null is added for missing controllers, so previousCameras stays index-aligned
				// with controllers.
				previousCameras.Add(previousCamera);
			}
		}
		if (this.missionDialog != null)
		{
			yield return this.missionDialog.PlayDialogLocally(controllers, new Func<int, List<PlayerController>, IEnumerator>(this.OnPlayedDialogIndex));
		}
		for (int k = 0; k < controllers.Count; k++)
		{
			if (controllers[k])
			{
				// previousCameras only has entries if cameraFocus_MuseumGuy was set.
				if (k < previousCameras.Count && previousCameras[k])
				{
					controllers[k].SetOwnerCameraFocus(previousCameras[k], true);
				}
				else
				{
					controllers[k].SetOwnerCameraFocusPlayer();
				}
			}
			UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, controllers[k]);
		}
		if (museumIntro)
		{
			// Marking the mission as played makes later ClientTriggerIntro calls skip it.
			museumIntro.TriggerPlayedIntro();
		}
		this.cutsceneCoroutine = null;
		yield break;
	}

	private IEnumerator OnPlayedDialogIndex(int dialogIndex, List<PlayerController> controllers)
	{
		// Dialog index 7 shows the artifact and focuses every camera on it. Index 9 hides the
		// artifact and returns the cameras to the cameraFocus_MuseumGuy focus. In both cases the
		// returned enumerator waits for that focus's duration; any other index finishes at once.
		switch (dialogIndex)
		{
		case 7:
			if (this.artifactToShow)
			{
				this.artifactToShow.SetActive(true);
			}
			if (this.cameraFocus_Artifact)
			{
				for (int i = 0; i < controllers.Count; i++)
				{
					if (controllers[i])
					{
						controllers[i].SetOwnerCameraFocus(this.cameraFocus_Artifact, true);
					}
				}
				yield return new WaitForSeconds(this.cameraFocus_Artifact.GetDuration());
			}
			break;
		case 9:
			if (this.artifactToShow)
			{
				this.artifactToShow.SetActive(false);
			}
			if (this.cameraFocus_MuseumGuy)
			{
				for (int j = 0; j < controllers.Count; j++)
				{
					if (controllers[j])
					{
						controllers[j].SetOwnerCameraFocus(this.cameraFocus_MuseumGuy, true);
					}
				}
				yield return new WaitForSeconds(this.cameraFocus_MuseumGuy.GetDuration());
			}
			break;
		}
		yield break;
	}

	private void ClientTriggerIntro(HawkNetReader reader, HawkRPCInfo info)
	{
		// Only one intro runs at a time on this client.
		if (this.cutsceneCoroutine != null)
		{
			return;
		}
		PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
		if (playerController && UnitySingleton<WorldMissionManager>.Instance)
		{
			WorldMissionWobblyIslandMuseumIntro museumIntro = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandMuseumIntro>();
			if (museumIntro && !museumIntro.HasPlayedIntro())
			{
				List<PlayerController> playerControllersWithinRadius = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(base.transform.position, this.playerRadius, true);
				// The intro runs for whoever the radius query returns around this object. That
				// need not include the triggering player, because that player is only checked for
				// existence.
				if (playerControllersWithinRadius.Count > 0)
				{
					this.cutsceneCoroutine = base.StartCoroutine(this.Intro(museumIntro, playerControllersWithinRadius));
				}
			}
		}
	}

	private void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.white;
		Gizmos.DrawWireSphere(base.transform.position, this.playerRadius);
	}

	private byte RPC_CLIENT_TRIGGER_INTRO;

	[SerializeField]
	private ColliderTriggerEvent colliderTrigger;

	[SerializeField]
	private float playerRadius = 10f;

	[SerializeField]
	private MissionDialogScriptableObject missionDialog;

	[SerializeField]
	private CameraFocusLookAt cameraFocus_MuseumGuy;

	[SerializeField]
	private CameraFocusLookAt cameraFocus_Artifact;

	[SerializeField]
	private GameObject artifactToShow;

	private PlayerCharacter previousCharacter;

	private float time;

	private Coroutine cutsceneCoroutine;
}
