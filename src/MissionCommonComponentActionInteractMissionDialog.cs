/*
 * Plays a mission dialog locally for the single player who interacts. While the dialog runs, the
 * component and each line are registered as stop-saving handles on their missions. The start
 * variable is applied without saving, and each line's actions run when the dialog reports reaching
 * that line's index. Afterwards the handles are removed, the cutscene ends and the completion
 * variable is applied with saving.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

public class MissionCommonComponentActionInteractMissionDialog : ActionInteract
{
    [SerializeField] private MissionDialogScriptableObject missionDialog;
    [SerializeField] private CameraFocusTransition cameraFocus;
    [SerializeField] private MissionCommonVarSetter startDialogVar;
    [SerializeField] private MissionCommonComponentRequirement[] requirements;
    [SerializeField] private MissionCommonComponentAnimation componentAnimation;
    [SerializeField] private MissionCommonComponentMissionDialogLineData[] lines;
    [SerializeField] private MissionCommonVarSetter completedDialogVar;
    [SerializeField] private ClothingScriptableObject requiredClothesData;
    [SerializeField, Tooltip("The lower the number the higher the priority")] private int priority;

    protected override void OnInteract(PlayerController playerController)
    {
        StartCoroutine(PlayDialog(playerController, missionDialog));
    }

    private IEnumerator PlayDialog(PlayerController controller, MissionDialogScriptableObject dialog)
    {
        List<PlayerController> controllers = new List<PlayerController> { controller };
        // Respawning and movement are both disallowed for the dialog's duration.
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, false, false);
        for (int i = 0; i < lines.Length; i++)
            lines[i].StopVariableSaving();
        startDialogVar.AddStopSavingVar(this);
        startDialogVar.Apply(false);

        if (cameraFocus)
            yield return cameraFocus.SetToCamera(controllers);

        // The animation is started without waiting, so it plays alongside the dialog; its end is
        // awaited only after the dialog finishes.
        if (componentAnimation)
            componentAnimation.PlayState();

        if (dialog)
            yield return dialog.PlayDialogLocally(controllers, OnMissionDialogPlayedIndex);

        if (componentAnimation)
            yield return new WaitUntil(() => { return !componentAnimation.IsAnimationPlaying(); });

        // The handles are removed in reverse of the setup above, before completedDialogVar is
        // applied with bSave true.
        for (int i = 0; i < lines.Length; i++)
            lines[i].StartVariableSaving();
        startDialogVar.RemoveStopSavingVar(this);

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);
        completedDialogVar.Apply(true);
    }

    private IEnumerator OnMissionDialogPlayedIndex(int dialogIndex, List<PlayerController> controllers)
    {
        if (lines != null)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                // Every line whose index matches runs in array order, each one awaited before the
                // next; an index with no matching line yields nothing.
                if (lines[i].GetDialogIndex() == dialogIndex)
                    yield return lines[i].PlayLine(controllers);
            }
        }
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController))
            return false;

        if (!ClothingManager.IsAtleastOneIsWearing(requiredClothesData, playerController))
            return false;

        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                // Null entries in the requirements array are skipped rather than failing the
                // check.
                if (requirements[i] && !requirements[i].IsRequirementsMet())
                    return false;
            }
        }

        return true;
    }

    public override int GetOrderID()
    {
        return priority;
    }
}
