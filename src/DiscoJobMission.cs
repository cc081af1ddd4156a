/*
 * Runs a rhythm dance job on a disco floor found by GUID. On the server, an FMOD tempo track
 * plays, and its timeline markers come back through a static native callback. That callback routes
 * them by instance handle to ServerTempoInstance, which lights tiles ahead of the beat, plays
 * confetti or ends the song. Tile presses and misses reported by the floor move a success value
 * clamped to [-1, 1], and reaching -1 starts the failure cutscene. Both cutscenes send a random
 * dialog line by line over RPCs. Clients use the music start time and the miss, doing-well and
 * dialog RPCs to drive per-player UI loaded through Addressables. Once finishCoroutine is set,
 * markers and score changes are ignored.
 */
using UnityEngine;
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using System.Runtime.InteropServices;
using AOT;

public class DiscoJobMission : JobMission
{
/////////////////////////////////////////////////////////////////////////////
// Private
//
	const float SuccessChangeInterval = 0.3f;
	/// <summary>
	/// Threshold for the applause/boo streak accumulator. With one player, three good presses of
	/// 0.3f add up to exactly this float and trigger applause.
	/// </summary>
	const float ApplauseValue = 0.90000004f;
	/// <summary>
	/// Passed to the floor's StartMusic together with the tempo offset.
	/// </summary>
	const float MissTime = 0.9f;

	[SerializeField]
	[FMODUnity.EventRef]
	string musicReference = "event:/Music/Music_Special_DiscoJob";
	[SerializeField]
	[FMODUnity.EventRef]
	string tempoMarkerReference = "event:/Music/Music_DiscoJob_TempoMarkerReference";
	/// <summary>
	/// Multiplied by 1000 both for the tempo track's starting timeline position and for how far
	/// ahead of the current timestep tiles are lit, so 1.832 becomes 1832.
	/// </summary>
	[SerializeField]
	float tempoOffset = 1.832f;
	[SerializeField]
	string discoFloorGUIDStr;
	[SerializeField]
	AssetReference uiPrefab;
	[SerializeField]
	MissionDialogScriptableObject[] successDialogs;
	[SerializeField]
	MissionDialogScriptableObject[] failureDialogs;
	[SerializeField]
	CameraFocusTransition cutsceneCamera;
	// local data
	Dictionary<PlayerController, UIElement> localUI = new Dictionary<PlayerController, UIElement>();
	/// <summary>
	/// Per player, the token of the newest Addressable UI load; a load that completes without a
	/// matching token is released instead of shown.
	/// </summary>
	Dictionary<PlayerController, int> pendingUI = new Dictionary<PlayerController, int>();
	/// <summary>
	/// Incremented for every load request so each request gets a distinct token.
	/// </summary>
	int uiLoadCounter;
	// server data
	DiscoDanceFloor discoFloor;
	/// <summary>
	/// Created only on the server in NetworkStart and destroyed in ServerJobFinished or OnDestroy.
	/// </summary>
	FMOD.Studio.EventInstance serverTempoInstance;
	float serverSuccessValue = 0f;
	/// <summary>
	/// Streak accumulator whose sign tracks the current direction; it is reset to 0 when the
	/// direction flips or a threshold fires.
	/// </summary>
	float serverApplauseBooValue = 0f;
	/// <summary>
	/// Last doing-well state sent, so the RPC goes out only when the state changes.
	/// </summary>
	bool bServerDoingWell;
	// client & server
	bool bMusicOn;
	/// <summary>
	/// Network timestep at which the server started the music; used to work out how late a floor or
	/// client joins the song.
	/// </summary>
	ulong musicStartTimestep;
	Coroutine finishCoroutine;
	System.Guid discoFloorGuid;
	// rpcs
	byte RPC_CLIENT_STARTSTOP_MUSIC;
	byte RPC_CLIENT_SHOW_SUCCESS_DIALOG;
	byte RPC_CLIENT_SHOW_FAILURE_DIALOG;
	byte RPC_CLIENT_HIDE_DIALOG;
	byte RPC_CLIENT_MISS;
	byte RPC_CLIENT_SET_DOINGWELL;

// server

	static Dictionary<IntPtr, Action<string, IntPtr>> MarkerCallbacks = new Dictionary<IntPtr, Action<string, IntPtr>>();
	/// <summary>
	/// A marker's position in this array is the tile index passed to ServerSetLit, e.g. "MM" lights
	/// tile 4.
	/// </summary>
	static string[] TempoMarkerKeys = new string[] { "TL", "TM", "TR", "ML", "MM", "MR", "BL", "BM", "BR" };

// events

	protected override void Awake () {
		// base
		base.Awake();

		// hook on to dance floor
		if (Guid.TryParse(discoFloorGUIDStr, out discoFloorGuid)) {
			// hook to create
			UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(discoFloorGuid, OnDiscoFloorHooked);

			// hook to current
			GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(discoFloorGuid);
			// Covers a floor that already exists; the assigned callback above covers one created
			// later.
			if (guidComponent) {
				OnDiscoFloorHooked(guidComponent);
			}
		}
	}

	/// <summary>
	/// The byte ids stored here are what the server uses to address each client handler when
	/// sending.
	/// </summary>
	protected override void RegisterRPCs (HawkNetworkObject networkObject) {
		// base
		base.RegisterRPCs(networkObject);

		// register rpcs
		this.RPC_CLIENT_STARTSTOP_MUSIC = networkObject.RegisterRPC(ClientStartStopMusic);
		this.RPC_CLIENT_SHOW_SUCCESS_DIALOG = networkObject.RegisterRPC(ClientShowSuccessDialog);
		this.RPC_CLIENT_SHOW_FAILURE_DIALOG = networkObject.RegisterRPC(ClientShowFailureDialog);
		this.RPC_CLIENT_HIDE_DIALOG = networkObject.RegisterRPC(ClientHideDialog);
		this.RPC_CLIENT_MISS = networkObject.RegisterRPC(ClientMiss);
		this.RPC_CLIENT_SET_DOINGWELL = networkObject.RegisterRPC(ClientSetDoingWell);
	}

	/// <summary>
	/// Only the server creates the tempo track. It sends music-on with its current timestep to the
	/// network and to itself, so clients can offset their playback by their lateness.
	/// </summary>
	protected override void NetworkStart (HawkNetworkObject networkObject) {
		// base
		base.NetworkStart(networkObject);

		if (networkObject.IsServer()) {
			// create ptr for music
			CreateTempoInstance();

			// enable music
			networkObject.SendRPC(this.RPC_CLIENT_STARTSTOP_MUSIC, true, (RPCRecievers.SERVER | RPCRecievers.NETWORK), new object[] { true, HawkNetworkManager.DefaultInstance.GetTimestep() } );
		}
	}

	/// <summary>
	/// Handles tempo markers on the server: tile markers light a tile, "EOT" ends the song with
	/// success, and "JS" plays confetti.
	/// </summary>
	void ServerTempoInstance (string name, IntPtr instancePtr) {
		// ignore if cutscene ending
		if (finishCoroutine != null) {
			return;
		}

		if (!string.IsNullOrEmpty(name)) {
			int tempoIndex = Array.IndexOf(TempoMarkerKeys, name);
			if (tempoIndex != -1) {
				if (discoFloor) {
					ulong timestep = HawkNetworkManager.DefaultInstance.GetTimestep();
					// A tile is lit to be hit tempoOffset later, e.g. at timestep 10000 with
					// offset 1.832 the target is 11832.
					discoFloor.ServerSetLit(true, tempoIndex, timestep + (ulong)(tempoOffset * 1000), timestep);
				}
			}
			else if (name == "EOT") {
				// finish
				finishCoroutine = StartCoroutine(ServerCutscene_Complete());
			}
			else if (name == "JS") {
				// applause
				if (discoFloor) {
					discoFloor.ServerPlayConfetti();
				}
			}
		}
	}

	/// <summary>
	/// Moves every job player to the cutscene camera, plays a success dialog, restores player
	/// cameras and only then completes the job.
	/// </summary>
	IEnumerator ServerCutscene_Complete () {
		if (cutsceneCamera) {
			yield return cutsceneCamera.SetToCamera(controllersOnJob, true);
		}

		// show dialogs
		yield return ServerShowDialog(successDialogs);

		// return back
		IterateControllersOnJob(x => x.SetOwnerCameraFocusPlayer());

		// job complete
		ServerJobCompleted();
	}

	/// <summary>
	/// Same sequence as the success cutscene but with failure dialogs, ending in a failed job.
	/// </summary>
	IEnumerator ServerCutscene_Failure () {
		if (cutsceneCamera) {
			yield return cutsceneCamera.SetToCamera(controllersOnJob, true);
		}

		// show dialogs
		yield return ServerShowDialog(failureDialogs);

		// return back
		IterateControllersOnJob(x => x.SetOwnerCameraFocusPlayer());

		// job complete
		ServerJobFailed("Failed - Too many wrong");
	}

	/// <summary>
	/// Picks one dialog at random and sends its lines one at a time, 4 seconds apart, after the
	/// optional per-line coroutine. It always finishes by hiding the dialog, even for a null or
	/// empty array.
	/// </summary>
	IEnumerator ServerShowDialog (MissionDialogScriptableObject[] dialogArray, Func<int, IEnumerator> onDialogPlayed = null) {
		if (dialogArray != null && dialogArray.Length > 0) {
			int rndIndex = UnityEngine.Random.Range(0, dialogArray.Length);
			int dialogIndex = 0;
			MissionDialogScriptableObject dialog = dialogArray[rndIndex];

			if (dialog) {
				MissionDialogData[] lines = dialog.GetDialogDatas();
				WaitForSeconds lineDelay = new WaitForSeconds(4.0f);
				while (dialogIndex < lines.Length) {
					if (onDialogPlayed != null) {
						yield return onDialogPlayed(dialogIndex);
					}
					// Reference comparison: any array other than successDialogs is sent through
					// the failure RPC.
					if (dialogArray == this.successDialogs) {
						ServerShowDialogSuccess(dialog, dialogIndex++);
					}
					else {
						ServerShowDialogFailure(dialog, dialogIndex++);
					}
					yield return lineDelay;
				}
			}
		}

		ServerHideDialog();
	}

	/// <summary>
	/// Unbinds from the floor, releases every loaded UI instance, removes the GUID callback and
	/// destroys the tempo track if this object owns one.
	/// </summary>
	protected override void OnDestroy() {
		// base
		base.OnDestroy();

		// unbind
		if (discoFloor) {
			discoFloor.onDiscoSuccessValueChanged -= OnDiscoSuccessValueChanged;
			discoFloor.onGridTilePressedCallback -= OnGridTilePressedCallback;
			discoFloor.onGridTileMissedCallback -= OnGridTileMissedCallback;
		}

		// destroy UI
		foreach (var localUIEntry in localUI) {
			if (localUIEntry.Value) {
				Addressables.ReleaseInstance(localUIEntry.Value.gameObject);
			}
		}

		if (UnitySingleton<GUIDComponentManager>.InstanceExists) {
			UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(discoFloorGuid, OnDiscoFloorHooked);
		}
		OnDiscoFloorUnhooked();

		DestroyTempoInstance();
	}

	/// <summary>
	/// Binds to the floor's events and caps maxPlayers to its floor count. If music is already on,
	/// it starts floor music late by the elapsed timesteps, e.g. started at 5000 and now 8000 gives
	/// lateness 3000.
	/// </summary>
	void OnDiscoFloorHooked (GUIDComponent component) {
		discoFloor = component.GetComponent<DiscoDanceFloor>();

		// bind
		if (discoFloor) {
			discoFloor.onDiscoSuccessValueChanged += OnDiscoSuccessValueChanged;
			discoFloor.onGridTilePressedCallback += OnGridTilePressedCallback;
			discoFloor.onGridTileMissedCallback += OnGridTileMissedCallback;

			// set max
			maxPlayers = discoFloor.GetMaxFloors();

			if (bMusicOn) {
				ulong timestep = HawkNetworkManager.DefaultInstance.GetTimestep();
				ulong lateness = timestep - musicStartTimestep;
				discoFloor.StartMusic(musicReference, lateness, MissTime, tempoOffset);
			}
			else {
				// make sure off
				discoFloor.EndMusic();
			}
		}
	}

	void OnDiscoFloorUnhooked () {
		// unbind
		if (discoFloor) {
			discoFloor.onDiscoSuccessValueChanged -= OnDiscoSuccessValueChanged;
			discoFloor.onGridTilePressedCallback -= OnGridTilePressedCallback;
			discoFloor.onGridTileMissedCallback -= OnGridTileMissedCallback;
		}
	}

	/// <summary>
	/// Does nothing if a track already exists. The handle is registered before setCallback so the
	/// first marker finds its handler, and playback starts at tempoOffset in milliseconds.
	/// </summary>
	void CreateTempoInstance () {
		// make sure off
		if (!serverTempoInstance.isValid()) {
			// create
			serverTempoInstance = FMODUnity.RuntimeManager.CreateInstance(tempoMarkerReference);
			MarkerCallbacks.Add(serverTempoInstance.handle, ServerTempoInstance);
			serverTempoInstance.setCallback(StaticTempoMarkerCallback, FMOD.Studio.EVENT_CALLBACK_TYPE.TIMELINE_MARKER);

			// tempo defaults
			serverTempoInstance.setTimelinePosition((int)(tempoOffset * 1000.0f));
			serverTempoInstance.start();
		}
	}

	/// <summary>
	/// Removes the handle from the map before stopping, so no marker is routed to this object
	/// afterwards. After clearHandle the instance no longer counts as valid, so a second call does
	/// nothing.
	/// </summary>
	void DestroyTempoInstance () {
		// judge
		if (serverTempoInstance.isValid()) {
			MarkerCallbacks.Remove(serverTempoInstance.handle);

			// release
			serverTempoInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			serverTempoInstance.release();
			serverTempoInstance.clearHandle();
		}
	}

	void OnGridTilePressedCallback (DiscoDanceFloorGrid grid, DiscoDanceFloorTile tile, DiscoDanceFloorPressedState pressedState, ulong timestep) {
		// A press that is too early counts as a miss; any other pressed state is a success worth
		// 0.3 before dividing by player count.
		if (pressedState == DiscoDanceFloorPressedState.TooEarly) {
			TileMiss();
		}
		else {
			ServerUpdateSuccessInterval(SuccessChangeInterval);
		}
	}

	void OnGridTileMissedCallback (DiscoDanceFloorGrid grid, DiscoDanceFloorTile tile, ulong timestep) {
		TileMiss();
	}

	/// <summary>
	/// A miss is -0.3, doubled to -0.6 while the value is above zero. Every job player's owner gets
	/// a miss RPC for their UI. Example: two players at 0.5 gives -0.6 / 2 = -0.3, leaving 0.2.
	/// </summary>
	void TileMiss () {
		// add -0.3 success
		float change = -SuccessChangeInterval;
		// if already above 0, minus extra
		if (serverSuccessValue > 0.0f && change < 0.0f) {
			 change *= 2.0f;
		}

		// local miss
		for (int i = 0; i < controllersOnJob.Count; i++) {
			if (controllersOnJob[i]) {
				networkObject.SendRPC(RPC_CLIENT_MISS, controllersOnJob[i].networkObject.GetOwner(), new object[] { controllersOnJob[i].networkObject.GetNetworkID() });
			}
		}
		
		ServerUpdateSuccessInterval(change);
	}

	/// <summary>
	/// Divides the change by the number of players on the job and adds it to the clamped success
	/// value. It feeds the applause/boo streak, pushes the value to the floor, and starts the
	/// failure cutscene once the value hits -1.
	/// </summary>
	void ServerUpdateSuccessInterval (float interval) {
		// ignore if ending...
		if (finishCoroutine != null) {
			return;
		}

		// balance out number of players
		interval /= GetControllersOnJob().Count;

		// add interval
		serverSuccessValue += interval;
		serverSuccessValue = Mathf.Clamp(serverSuccessValue, -1.0f, 1.0f);

		// change?
		if (interval > 0.0f) {
			// A positive change after a negative streak starts a new streak from 0.
			if (serverApplauseBooValue < 0.0f) {
				serverApplauseBooValue = 0.0f;
			}
			serverApplauseBooValue += interval;
			if (serverApplauseBooValue >= ApplauseValue) {
				if (discoFloor) {
					discoFloor.ServerPlayApplause();
				}

				// reset
				serverApplauseBooValue = 0.0f;
			}
		}
		else {
			// Likewise, a negative change cancels any positive streak before accumulating.
			if (serverApplauseBooValue > 0.0f) {
				serverApplauseBooValue = 0.0f;
			}
			serverApplauseBooValue += interval;
			if (serverApplauseBooValue <= -ApplauseValue) {
				if (discoFloor) {
					discoFloor.ServerPlayBoo();
				}

				// reset
				serverApplauseBooValue = 0.0f;
			}
		}

		// set to clients
		if (discoFloor) {
			discoFloor.ServerSetDiscoSuccessValue(serverSuccessValue);
		}

		// check for loss
		if (serverSuccessValue <= -1.0f) {
			finishCoroutine = StartCoroutine(ServerCutscene_Failure());
		}
	}

	/// <summary>
	/// On the server, the value reaching 1.0 counts as doing well, and each player is notified only
	/// when that flips. Every machine then forwards the value to each local UI.
	/// </summary>
	void OnDiscoSuccessValueChanged (float successValue) {
		// check for server-changes
		if (networkObject != null && networkObject.IsServer()) {
			bool bNewDoingWell = successValue >= 1.0f;
			if (this.bServerDoingWell != bNewDoingWell) {
				this.bServerDoingWell = bNewDoingWell;

				// send to each player
				for (int i = 0; i < controllersOnJob.Count; i++) {
					if (controllersOnJob[i]) {
						networkObject.SendRPC( RPC_CLIENT_SET_DOINGWELL, controllersOnJob[i].networkObject.GetOwner(), new object[] { controllersOnJob[i].networkObject.GetNetworkID(), bServerDoingWell });
					}
				}
			}
		}

		// send to each UI
		foreach (var localUIEntry in localUI) {
			UIDiscoJob discoJobUI = localUIEntry.Value as UIDiscoJob;
			if (discoJobUI) {
				discoJobUI.SetDiscoSuccessValue(successValue);
			}
		}
	}

	/// <summary>
	/// Fails the whole job at once when no floor was hooked.
	/// </summary>
	public override void StartJob (JobDispensorBehaviour jobDispensor, List<PlayerController> controllers) {
		// base
		base.StartJob(jobDispensor, controllers);

		// check for disco dance floor
		if (!discoFloor) {
			ServerJobFailed("Error no disco floor");
			return;
		}
	}

	/// <summary>
	/// Loads the job UI for this player under a fresh token. If the player finished or restarted
	/// before the load completed, the token is missing or stale and the instance is released.
	/// </summary>
	protected override void OnClientJobStarted (PlayerController playerController, ulong jobStartedTimeStep) {
		// base
		base.OnClientJobStarted(playerController, jobStartedTimeStep);

		// get ui
		PlayerBasedUI playerUI = playerController.GetPlayerBasedUI();
		if (playerUI) {
			UIPlayerBasedJobCanvas jobCanvas = playerUI.GetUIJobCanvas();
			if (jobCanvas) {
				UIJobComponentCanvas componentCanvas = jobCanvas.GetUIJobComponentCanvas();
				if (componentCanvas) {
					int loadToken = ++uiLoadCounter;
					pendingUI[playerController] = loadToken;
					componentCanvas.CreateAddressable(uiPrefab, (x) => {
						int currentToken;
						if (!pendingUI.TryGetValue(playerController, out currentToken) || currentToken != loadToken) {
							Addressables.ReleaseInstance(x.gameObject);
							return;
						}
						pendingUI.Remove(playerController);
						x.Show();
						localUI.Add(playerController, x);
					});
				}
			}
		}

		// do cutscene fade
		WorldMissionManager missionManager = UnitySingleton<WorldMissionManager>.Instance;
		if (missionManager) {
			missionManager.StartCutscene(this, playerController, true, true);
		}
	}

	/// <summary>
	/// Dropping the pending token cancels an in-flight UI load. Passing a null dialog hides any
	/// dialog still shown.
	/// </summary>
	protected override void OnClientJobFinished (PlayerController playerController) {
		// base
		base.OnClientJobFinished(playerController);

		pendingUI.Remove(playerController);
		UIElement uiElement;
		if (localUI.TryGetValue(playerController, out uiElement)) {
			// destroy
			Addressables.ReleaseInstance(uiElement.gameObject);
			localUI.Remove(playerController);
		}

		// do cutscene clean
		WorldMissionManager missionManager = UnitySingleton<WorldMissionManager>.Instance;
		if (missionManager) {
			missionManager.StopCutscene(this, playerController);
		}

		// make sure cleaned up
		ShowHideDialog_Internal(playerController, null, -1);
	}

	/// <summary>
	/// A player who cannot enter the floor fails alone. The destroy handler is bound in every case
	/// and removed by the completed and finished paths.
	/// </summary>
	public override void ServerJobStarted (PlayerController playerController) {
		// base
		base.ServerJobStarted(playerController);

		bool bGood = false;
		if (discoFloor) {
			if (discoFloor.Enter(playerController)) {
				bGood = true;
			}
		}

		// check for good
		if (!bGood) {
			ServerJobFailed(playerController, "Not enough room on dance floor");
		}

		// bind
		playerController.onServerPlayerDestroyed += OnServerPlayerDestroyed;
	}

	public override void ServerJobCompleted (PlayerController playerController) {
		playerController.onServerPlayerDestroyed -= OnServerPlayerDestroyed;

		if (discoFloor) {
			discoFloor.Exit(playerController);
		}

		// base
		base.ServerJobCompleted(playerController);
	}

	protected override void ServerJobFinished (PlayerController playerController) {
		// base
		base.ServerJobFinished(playerController);

		playerController.onServerPlayerDestroyed -= OnServerPlayerDestroyed;

		if (discoFloor) {
			discoFloor.Exit(playerController);
		}
	}

	/// <summary>
	/// Stops the tempo track and sends music-off; that message carries no timestep because the
	/// client reads one only for music-on.
	/// </summary>
	protected override void ServerJobFinished () {
		// base
		base.ServerJobFinished();

		// destroy ptr for music
		DestroyTempoInstance();

		// disable music
		networkObject.SendRPC(this.RPC_CLIENT_STARTSTOP_MUSIC, true, (RPCRecievers.SERVER | RPCRecievers.NETWORK), new object[] { false } );
	}

	/// <summary>
	/// A player object destroyed mid-job quits the job rather than leaving the floor holding a
	/// slot.
	/// </summary>
	void OnServerPlayerDestroyed (PlayerController playerController, PlayerCharacter playerCharacter) {
		// fail gracefully
		QuitJob(playerController);
	}

// rpcs

	void ServerHideDialog () {
		IterateControllersOnJob(x => ServerHideDialog_Internal(x));
	}

	void ServerShowDialogFailure (MissionDialogScriptableObject dialog, int lineIndex) {
		IterateControllersOnJob(x => ServerShowDialogFailure_Internal(x, dialog, lineIndex));
	}

	void ServerShowDialogSuccess (MissionDialogScriptableObject dialog, int lineIndex) {
		IterateControllersOnJob(x => ServerShowDialogSuccess_Internal(x, dialog, lineIndex));
	}

	/// <summary>
	/// The Server*_Internal senders do nothing off the server. Each sends to the player's owner
	/// with the player's network id first, which the client handlers read back first.
	/// </summary>
	void ServerHideDialog_Internal (PlayerController playerController) {
		if (networkObject == null || !networkObject.IsServer()) {
			return;
		}

		// local
		networkObject.SendRPC(this.RPC_CLIENT_HIDE_DIALOG, playerController.networkObject.GetOwner(), new object[] { playerController.networkObject.GetNetworkID() });
	}

	/// <summary>
	/// The dialog travels as its byte index in successDialogs.
	/// </summary>
	void ServerShowDialogSuccess_Internal (PlayerController playerController, MissionDialogScriptableObject dialog, int lineIndex) {
		if (networkObject == null || !networkObject.IsServer()) {
			return;
		}

		// local
		networkObject.SendRPC(this.RPC_CLIENT_SHOW_SUCCESS_DIALOG, playerController.networkObject.GetOwner(), new object[] { playerController.networkObject.GetNetworkID(), (byte)Array.IndexOf(successDialogs, dialog), (byte)lineIndex });
	}

	void ServerShowDialogFailure_Internal (PlayerController playerController, MissionDialogScriptableObject dialog, int lineIndex) {
		if (networkObject == null || !networkObject.IsServer()) {
			return;
		}

		// local
		networkObject.SendRPC(this.RPC_CLIENT_SHOW_FAILURE_DIALOG, playerController.networkObject.GetOwner(), new object[] { playerController.networkObject.GetNetworkID(), (byte)Array.IndexOf(failureDialogs, dialog), (byte)lineIndex });
	}

	/// <summary>
	/// Acts only for a local player. It shows the line when the dialog has that index and hides the
	/// dialog otherwise, which covers null dialogs and out-of-range lines.
	/// </summary>
	void ShowHideDialog_Internal (PlayerController playerController, MissionDialogScriptableObject dialog, int lineIndex) {
		if (!playerController || !playerController.IsLocal()) {
			return;
		}

		// get
		PlayerBasedUI playerUI = playerController.GetPlayerBasedUI();
		if (playerUI) {
			UIPlayerBasedMissionCanvas missionCanvas = playerUI.GetUIMissionCanvas();
			if (missionCanvas) {
				if (dialog && dialog.GetDialogDatas().Length > lineIndex) {
					MissionDialogData lineData = dialog.GetDialogDatas()[lineIndex];
					missionCanvas.ShowMissionDialog(lineData, false);
				}
				else {
					missionCanvas.HideMissionDialog(0);
				}
			}
		}
	}

	/// <summary>
	/// The bool is read only once a UI is found; it is the last field, so skipping it leaves
	/// nothing misread.
	/// </summary>
	void ClientSetDoingWell (HawkNetReader reader, HawkRPCInfo info) {
		PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
		UIElement uiElement;
		if (playerController && localUI.TryGetValue(playerController, out uiElement)) {
			UIDiscoJob discoJobUI = uiElement as UIDiscoJob;
			if (discoJobUI) {
				bool bDoingWell = reader.ReadBoolean();
				// set to ui
				discoJobUI.SetDoingWell(bDoingWell);
			}
		}
	}

	void ClientMiss (HawkNetReader reader, HawkRPCInfo info) {
		PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
		UIElement uiElement;
		if (playerController && localUI.TryGetValue(playerController, out uiElement)) {
			UIDiscoJob discoJobUI = uiElement as UIDiscoJob;
			if (discoJobUI) {
				discoJobUI.TriggerWrongMove();
			}
		}
	}

	void ClientHideDialog (HawkNetReader reader, HawkRPCInfo info) {
		// get player controller
		PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

		// show/hide dialog locally
		ShowHideDialog_Internal(playerController, null, 0);
	}

	void ClientShowSuccessDialog (HawkNetReader reader, HawkRPCInfo info) {
		// get player controller
		PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

		// get dialog object
		byte dialogIndex = reader.ReadByte();
		byte lineIndex = reader.ReadByte();

		// show/hide dialog locally
		if (dialogIndex < successDialogs.Length) {
			ShowHideDialog_Internal(playerController, successDialogs[dialogIndex], lineIndex);
		}
		else {
			 ShowHideDialog_Internal(playerController, null, lineIndex);
		}
	}

	void ClientShowFailureDialog (HawkNetReader reader, HawkRPCInfo info) {
		// get player controller
		PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

		// get dialog object
		byte dialogIndex = reader.ReadByte();
		byte lineIndex = reader.ReadByte();

		// show/hide dialog locally
		if (dialogIndex < failureDialogs.Length) {
			ShowHideDialog_Internal(playerController, failureDialogs[dialogIndex], lineIndex);
		}
		else {
			ShowHideDialog_Internal(playerController, null, lineIndex);
		}
	}

	/// <summary>
	/// Accepts the message only from the host. The start timestep is present only in a music-on
	/// message.
	/// </summary>
	void ClientStartStopMusic (HawkNetReader reader, HawkRPCInfo info) {
		// server only sends...
		if (!info.sender.IsHost) {
			return;
		}

		// get data
		bMusicOn = reader.ReadBoolean();
		if (bMusicOn) {
			musicStartTimestep = reader.ReadUInt64();
		}

		// check for dance floor assigned
		if (discoFloor) {
			if (bMusicOn) {
				ulong timestep = HawkNetworkManager.DefaultInstance.GetTimestep();
				ulong lateness = timestep - musicStartTimestep;
				
				discoFloor.StartMusic(musicReference, lateness, MissTime, tempoOffset);
			}
			else {
				discoFloor.EndMusic();
			}
		}
	}

	/// <summary>
	/// Marked for AOT so FMOD can call it natively. It finds the handler by instance handle,
	/// marshals the marker properties and passes on the marker name; it reports OK whether or not a
	/// handler matched.
	/// </summary>
	[MonoPInvokeCallback(typeof(FMOD.Studio.EVENT_CALLBACK))]
	static FMOD.RESULT StaticTempoMarkerCallback (FMOD.Studio.EVENT_CALLBACK_TYPE type, IntPtr instancePtr, IntPtr parameterPtr) {
		if (type == FMOD.Studio.EVENT_CALLBACK_TYPE.TIMELINE_MARKER) {
			Action<string, IntPtr> callback;
			if (MarkerCallbacks.TryGetValue(instancePtr, out callback)) {
				var parameter = (FMOD.Studio.TIMELINE_MARKER_PROPERTIES)Marshal.PtrToStructure(parameterPtr, typeof(FMOD.Studio.TIMELINE_MARKER_PROPERTIES));

				// trigger
				callback?.Invoke((string)parameter.name, instancePtr);
			}
		}
		return FMOD.RESULT.OK;
	}

/////////////////////////////////////////////////////////////////////////////
// Public
//
	public void ServerSetDebugTempoEnabled (bool bEnabled) {
		if (serverTempoInstance.isValid()) {
			serverTempoInstance.setParameterByName("DiscoDebugClickTrack", Convert.ToSingle(bEnabled));
		}
	}

	public bool ServerGetDebugTempoEnabled () {
		if (serverTempoInstance.isValid()) {
			serverTempoInstance.getParameterByName("DiscoDebugClickTrack", out float value);
			return Convert.ToBoolean(value);
		}
		return false;
	}

	public override IHawkMessage GetJobInformationMessage () {
		return null;
	}
}
