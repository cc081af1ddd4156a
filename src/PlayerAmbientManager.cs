/*
 * Keeps a separate ambient sky color for each Rewired player and writes it to the global
 * RenderSettings just before each gameplay camera culls, so different player views can show
 * different ambient colors. Show and ShowDefault choose a target per local player, and the applied
 * color eases toward it over frames.
 */
using Rewired;
using UnityEngine;

[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, true, "", false, true)]
public class PlayerAmbientManager : UnitySingleton<PlayerAmbientManager>
{
    private Color defaultAmbient;
    private Color[] customAmbient;

    private Color[] currentAmbient;
    private bool[] bUseCustomAmbient;

    protected override void Awake() {
        base.Awake();

        // Arrays are indexed by local player id, so that id must stay below the Rewired player
        // count read here.
        customAmbient = new Color[ReInput.players.playerCount];
        currentAmbient = new Color[ReInput.players.playerCount];
        bUseCustomAmbient = new bool[ReInput.players.playerCount];
    }

    void Start() {
        // The scene's ambient color at Start becomes both the default and every player's starting
        // color, so no fade happens at first.
        defaultAmbient = RenderSettings.ambientSkyColor;
        for (int i = 0; i < ReInput.players.playerCount; i++) {
            customAmbient[i] = defaultAmbient;
            currentAmbient[i] = defaultAmbient;
        }
    }

    void OnEnable() {
        if (UnitySingleton<GameplayCameraManager>.Instance) {
            UnitySingleton<GameplayCameraManager>.Instance.onCameraPreCull.AddCallback(OnCameraPreCull);
        }
    }
    void OnDisable() {
        if (UnitySingleton<GameplayCameraManager>.InstanceExists) {
            UnitySingleton<GameplayCameraManager>.Instance.onCameraPreCull.RemoveCallback(OnCameraPreCull);
        }
    }

    void OnCameraPreCull(GameplayCamera camera) {
        if (!camera.GetPlayerController()) {
            return;
        }
        var playerid = camera.GetPlayerController().GetLocalPlayerid();
        if (bUseCustomAmbient[playerid]) {
            // Using Time.deltaTime as the Lerp factor closes that fraction of the remaining gap
            // per call: at 60 fps about 1.7% of the gap, so the color changes gradually and
            // approaches the target without jumping.
            currentAmbient[playerid] = Color.Lerp(currentAmbient[playerid], customAmbient[playerid], Time.deltaTime);
        }
        else {
            currentAmbient[playerid] = Color.Lerp(currentAmbient[playerid], defaultAmbient, Time.deltaTime);
        }
        // RenderSettings is global, so this value holds only for the camera about to render; the
        // next camera's callback overwrites it.
        RenderSettings.ambientSkyColor = currentAmbient[playerid];
    }

    public void Show(PlayerController playerController, Color color) {
        // Only local controllers are affected.
        if (!playerController.IsLocal()) {
            return;
        }
        var playerid = playerController.GetLocalPlayerid();
        bUseCustomAmbient[playerid] = true;
        customAmbient[playerid] = color;
    }
    public void ShowDefault(PlayerController playerController) {
        if (playerController == null || !playerController.IsLocal()) {
            return;
        }
        var playerid = playerController.GetLocalPlayerid();
        // The custom color stays stored; the player only fades back toward the default.
        bUseCustomAmbient[playerid] = false;
    }

    public void SetDefault(Color color) {
        // Players not using a custom color fade toward the new default rather than switching at
        // once.
        defaultAmbient = color;
    }
}
