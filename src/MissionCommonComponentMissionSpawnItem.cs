/*
 * Plays one line of a spawn-item mission dialog. PlayLine starts the line's animation and hands
 * each listed item to the dialog component to spawn. It then waits on the camera focus and for the
 * animation to end, shows or hides an object for each player, and waits the line's delay. The
 * dialog index pairs this data with a line of the dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Rendering;

[Serializable]
public class MissionCommonComponentMissionSpawnItem
{
    [SerializeField] private AssetReference prefab;
    [SerializeField] private Transform spawnTransform;

    /// <summary>
    /// Spawning goes through the dialog component's ClientSpawnItem, with the addressable prefab
    /// reference and the spawn transform.
    /// </summary>
    public void Spawn(MissionCommonComponentActionInteractSpawnItemMissionDialog common)
    {
        common.ClientSpawnItem(prefab, spawnTransform);
    }
}

[Serializable]
public class MissionCommonComponentMissionSpawnItemDialogLineData
{
    [SerializeField] private int dialogIndex;
    [SerializeField] private MissionCommonComponentAnimation componentAnimation;
    [SerializeField] private CameraFocusTransition cameraFocus;
    [SerializeField] private PlayerVisibilityRenderer objectVisibility;
    [SerializeField] private bool bSetVisible;
    [SerializeField] private float delayNextLine;

    [SerializeField] private MissionCommonComponentMissionSpawnItem[] spawnItems;

    public IEnumerator PlayLine(List<PlayerController> playerControllers, MissionCommonComponentActionInteractSpawnItemMissionDialog common)
    {
        if (componentAnimation)
            componentAnimation.PlayState();

        // Items spawn before any wait, so they appear as the line starts rather than after the
        // camera move or the animation.
        for (int i = 0; i < spawnItems.Length; i++)
            spawnItems[i].Spawn(common);

        if (cameraFocus)
            yield return cameraFocus.SetToCamera(playerControllers);

        // The waits run one after another: first the camera transition, then whatever is left of
        // the animation.
        if (componentAnimation)
            yield return new WaitUntil(() => !componentAnimation.IsAnimationPlaying());

        if (objectVisibility)
        {
            for (int i = 0; i < playerControllers.Count; i++)
            {
                // bSetVisible chooses show or hide for every player in the list; an empty list
                // changes nothing.
                if (bSetVisible)
                    objectVisibility.Show(playerControllers[i]);
                else
                    objectVisibility.Hide(playerControllers[i]);
            }
        }

        // A delay of zero or less skips the wait entirely.
        if (delayNextLine > 0.0f)
            yield return new WaitForSeconds(delayNextLine);
    }

    public int GetDialogIndex()
    {
        return dialogIndex;
    }
}
