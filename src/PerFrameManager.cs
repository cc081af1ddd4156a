using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs queued actions in its next Update, so work queued from Awake, Start or NetworkStart waits
/// until the other components have set up. An action queued while the queue runs waits for the
/// next frame. Callers check that their object still exists, since it may be destroyed meanwhile.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false)]
public class PerFrameManager : UnitySingleton<PerFrameManager>
{
    private List<Action> queuedActions = new List<Action>();
    private List<Action> runningActions = new List<Action>();

    /// <summary>
    /// Queues the action for the next frame; with no manager (the game is quitting) it is dropped.
    /// </summary>
    public static void Run(Action action)
    {
        PerFrameManager manager = Instance;
        if (manager && action != null)
        {
            manager.queuedActions.Add(action);
        }
    }

    private void Update()
    {
        List<Action> actions = queuedActions;
        queuedActions = runningActions;
        runningActions = actions;

        // One failing action does not stop the rest.
        for (int i = 0; i < actions.Count; i++)
        {
            try
            {
                actions[i]();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
        actions.Clear();
    }
}
