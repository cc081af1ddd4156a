using HawkNetworking;
using UnityEngine;
using UnityEngine.Playables;

/// <summary>
/// Player Controller for Trash Dispensor
/// </summary>
public class TrashDispensorPlayerController : BaseArcadePlayerController
{
    // Reference to UI
    private UIPlayerBasedTrashDispensorCanvas uITrashDispensor;

    // Director for cutscene
    PlayableDirector director;

    /// <summary>
    /// Called on awake
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        // Get the playable director
        director = FindObjectOfType<PlayableDirector>();
    }

    /// <summary>
    /// Called when player based UI has been assigned
    /// </summary>
    /// <param name="playerBasedUI"></param>
    protected override void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        base.OnPlayerBasedUIAssigned(playerBasedUI);

        // Get reference to player based UI
        uITrashDispensor = playerBasedUI.GetUIGamemodeCanvas().GetUIArcadeCanvas().GetPlayerBasedTrashDispensorCanvas();

        uITrashDispensor?.Show();
    }

    /// <summary>
    /// On Client On Round Started
    /// </summary>
    /// <param name="stateChanged"></param>
    protected override void OnClientOnRoundStarted(ArcadeGamemodeStateChanged stateChanged)
    {
        base.OnClientOnRoundStarted(stateChanged);

        // Plays the cutscene
        if (director)
        {
            // Play is called before the time is set, so the seek below applies to the running
            // playable.
            director.Play();

            // Starts the cutscene at the correct time
            director.time = (double)(((long)HawkNetworkManager.DefaultInstance.GetTimestep() - (long)stateChanged.changedTimestep) / 1000);
        }
    }

    /// <summary>
    /// On Client On Game
    /// </summary>
    /// <param name="stateChanged"></param>
    protected override void OnClientOnGame(ArcadeGamemodeStateChanged stateChanged)
    {
        base.OnClientOnGame(stateChanged);

        if(director)
        {
            // The cutscene stops as soon as gameplay begins, whatever point it had reached.
            director.Stop();
        }

        // Change in game prompt text depending which player you are
        if (GetGameState<TrashDispensorGameState>().GetTrashmanPlayerController() == this)
        {
            uITrashDispensor?.ShowRoundStartPrompt("Take out the trash!");
        }
        else
        {
            uITrashDispensor?.ShowRoundStartPrompt("Survive the Trash Dispensor!");
        }
    }

    /// <summary>
    /// On Client On Round Ended
    /// </summary>
    /// <param name="stateChanged"></param>
    protected override void OnClientOnRoundEnded(ArcadeGamemodeStateChanged stateChanged)
    {
        base.OnClientOnRoundEnded(stateChanged);

        // Hides prompt
        if (uITrashDispensor)
        {
            uITrashDispensor?.HideRoundStartPrompt();
        }
    }

    /// <summary>
    /// On ClientOn Match Ended
    /// </summary>
    /// <param name="stateChanged"></param>
    protected override void OnClientOnMatchEnded(ArcadeGamemodeStateChanged stateChanged)
    {
        base.OnClientOnMatchEnded(stateChanged);
    }

    /// <summary>
    /// Gets the Trash Dispensor UI
    /// </summary>
    /// <returns></returns>
    public UIPlayerBasedTrashDispensorCanvas GetUITrashDispensor()
    {
        return uITrashDispensor;
    }
}
