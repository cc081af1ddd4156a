using System.Collections.Generic;
using Steamworks;

/// <summary>
/// Shows Steam friends what this machine's players are doing: working while any local player has
/// a job, exploring otherwise. Nothing is sent while no Steam client runs.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false)]
public class RichPresenceManager : UnitySingleton<RichPresenceManager>
{
    private const string StatusKey = "status";
    private const string StatusWorking = "Working a job";
    private const string StatusExploring = "Exploring";

    private HashSet<PlayerController> workingPlayers = new HashSet<PlayerController>();

    private void Start()
    {
        UpdatePresence();
    }

    public void OnJobStarted(PlayerController playerController, JobMission jobMission)
    {
        workingPlayers.Add(playerController);
        UpdatePresence();
    }

    /// <summary>
    /// The job may already be cleared when this is called; the player is what counts.
    /// </summary>
    public void OnJobFinished(PlayerController playerController, JobMission jobMission)
    {
        workingPlayers.Remove(playerController);
        UpdatePresence();
    }

    private void UpdatePresence()
    {
        // Players that left while working no longer count.
        workingPlayers.RemoveWhere(x => !x);

        if (SteamClient.IsValid)
        {
            SteamFriends.SetRichPresence(StatusKey, workingPlayers.Count > 0 ? StatusWorking : StatusExploring);
        }
    }
}
