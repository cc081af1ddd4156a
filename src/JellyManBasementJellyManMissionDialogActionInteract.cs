/*
 * Picks which mission dialog the JellyMan plays when a player interacts, based on the progress of
 * the mission whose GUID is set in the inspector. OnInteract plays the completed dialog if that
 * mission is done. Otherwise it checks the active mission's stages in a fixed order and plays the
 * dialog for the first unmet one. Each stage passes a callback to
 * WorldMissionManager.PlaySimpleCutscene; the callback receives a dialog index and, for certain
 * indices, yields a camera transition or the wheel-appear cutscene. IsAvaliableToEnter applies the
 * same GUID lookup, so interaction is only offered when the mission is completed or active.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class JellyManBasementJellyManMissionDialogActionInteract : ActionInteract
{
    [SerializeField, WorldMission]
    private string missionGUIDStr = null;
    [SerializeField]
    private MissionDialogScriptableObject collectingJellyDialog = null;
    [SerializeField]
    private MissionDialogScriptableObject findingWheelsDialog = null;
    [SerializeField]
    private MissionDialogScriptableObject engineTestDialog = null;
    [SerializeField]
    private MissionDialogScriptableObject jelliesIntoConveyorDialog = null;
    [SerializeField]
    private MissionDialogScriptableObject preBuiltJellyCarDialog = null;
    [SerializeField]
    private MissionDialogScriptableObject steeringWheelFindingDialog = null;
    [SerializeField]
    private MissionDialogScriptableObject completedDialog = null;

    [SerializeField]
    private CameraFocusTransition jellyManCamera = null;
    [SerializeField]
    private CameraFocusTransition doorCamera = null;
    [SerializeField]
    private CameraFocusTransition houseChuteCamera = null;
    [SerializeField]
    private CameraFocusTransition basementChuteCamera = null;
    [SerializeField]
    private CameraFocusTransition conveyerCamera = null;
    [SerializeField]
    private CameraFocusTransition steeringWheelConveyerCamera = null;
    [SerializeField]
    private CameraFocusTransition carButtonCamera = null;
    [SerializeField]
    private JellyManBasementMissionIntro missionIntro = null;

    protected override void OnInteract(PlayerController playerController)
    {
        // If the GUID string is null or malformed, TryParse fails and no dialog plays;
        // IsAvaliableToEnter also returns false in that case.
        if (System.Guid.TryParse(missionGUIDStr, out var guid))
        {
            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(guid))
            {
                StartCoroutine(PlayDialog(completedDialog, playerController));
            } else
            {
                // The "as" cast gives null when no active mission matches the GUID or the active
                // mission is another type, and then nothing plays.
                var mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(guid) as WorldMissionWobblyIslandJellyManBasement;

                if (mission)
                {
                    // The checks return at the first unmet stage, so a stage's dialog only plays
                    // once every earlier check passes. For example, with the wheels placed but no
                    // engine, engineTestDialog plays. If every check passes while the mission is
                    // still active, no dialog plays.
                    if (!mission.HasPlacedAllWheels())
                    {
                        StartCoroutine(PlayDialog(findingWheelsDialog, playerController, FindingWheelDialogIndexPlayed));
                        return;
                    }

                    if (!mission.HasPlacedEngine())
                    {
                        StartCoroutine(PlayDialog(engineTestDialog, playerController, EngineTestDialogIndexPlayed));
                        return;
                    }

                    if (!mission.HasDeliveredJellys())
                    {
                        StartCoroutine(PlayDialog(collectingJellyDialog, playerController, CollectingJelliesDialogIndexPlayed));
                        return;
                    }

                    if (!mission.HasDeliveredJellysConveyor(0))
                    {
                        StartCoroutine(PlayDialog(jelliesIntoConveyorDialog, playerController, JelliesIntoConveyorDialogIndexPlayed));
                        return;
                    }

                    if (!mission.IsJellyCarBuilt())
                    {
                        StartCoroutine(PlayDialog(preBuiltJellyCarDialog, playerController, JellyCarNotBuiltDialogIndexPlayed));
                        return;
                    }

                    if (!mission.HasPlacedSteeringWheel())
                    {
                        StartCoroutine(PlayDialog(steeringWheelFindingDialog, playerController, SteeringWheelFindingDialogIndexPlayed));
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Moves to the car button camera only at index 1. For other indices, or an unassigned camera,
    /// the iterator yields nothing and ends at once.
    /// </summary>
    private IEnumerator JellyCarNotBuiltDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
    {
        if (dialogIndex == 1 && carButtonCamera)
        {
            yield return carButtonCamera.SetToCamera(controllers);
        }
    }

    private IEnumerator SteeringWheelFindingDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
    {
        if (dialogIndex == 1 && steeringWheelConveyerCamera)
        {
            yield return steeringWheelConveyerCamera.SetToCamera(controllers);
        }
    }

    private IEnumerator CollectingJelliesDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
    {
        if (dialogIndex == 1 && houseChuteCamera)
        {
            yield return houseChuteCamera.SetToCamera(controllers);
        }
    }

    /// <summary>
    /// Index 1 focuses the basement chute and index 2 the conveyor; any other index yields nothing.
    /// </summary>
    private IEnumerator JelliesIntoConveyorDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
    {
        switch (dialogIndex)
        {
            case 1:
                if (basementChuteCamera)
                {
                    yield return basementChuteCamera.SetToCamera(controllers);
                }

                break;
            case 2:
                if (conveyerCamera)
                {
                    yield return conveyerCamera.SetToCamera(controllers);
                }

                break;
        }
    }

    /// <summary>
    /// This stage reacts at index 2, not 1, focusing the door camera.
    /// </summary>
    private IEnumerator EngineTestDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
    {
        if (dialogIndex == 2 && doorCamera)
        {
            yield return doorCamera.SetToCamera(controllers);
        }
    }

    /// <summary>
    /// At index 1 this runs the intro's wheel-appear cutscene instead of a camera transition.
    /// </summary>
    private IEnumerator FindingWheelDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
    {
        if (dialogIndex == 1 && missionIntro)
        {
            yield return missionIntro.WheelAppearCutscene(controllers);
        }
    }

    /// <summary>
    /// Wraps the single player in a list and always uses jellyManCamera. A null callback, the
    /// default, means no per-index actions.
    /// </summary>
    private IEnumerator PlayDialog(MissionDialogScriptableObject dialog, PlayerController playerController, System.Func<int, List<PlayerController>, System.Collections.IEnumerator> playedDialogIndex = null)
    {
        yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, new List<PlayerController> { playerController }, jellyManCamera, dialog, playedDialogIndex);
    }

    /// <summary>
    /// The base check must pass first. After that, access is granted only for a completed mission
    /// or an active mission of the basement type.
    /// </summary>
    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController))
        {
            return false;
        }

        if (System.Guid.TryParse(missionGUIDStr, out var guid))
        {
            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(guid))
            {
                return true;
            }

            if (UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(guid) as WorldMissionWobblyIslandJellyManBasement)
            {
                return true;
            }
        }

        return false;
    }
}
