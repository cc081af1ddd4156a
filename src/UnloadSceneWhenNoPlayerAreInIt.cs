/*
 * On the server, unloads the listed special scenes once no player has been inside the required
 * character trigger for ten seconds. Update resets a timestamp whenever players overlap, and Wait
 * restarts the countdown from outside. After unloading, the component disables itself, so it fires
 * once.
 */
using UnityEngine;

[RequireComponent(typeof(WobblyPlayerCharacterTrigger))]
[RequireComponent(typeof(DestroyDynamicObjectOnDestroy))]
[RequireComponent(typeof(DestroyVehiclesOnDestroy))]
public class UnloadSceneWhenNoPlayerAreInIt : MonoBehaviour
{
    const float UnloadSceneSecondsWhenNoPlayers = 10.0f;

    [SerializeField] string[] sceneNames;

    WobblyPlayerCharacterTrigger characterTrigger;
    float time;

    void Start()
    {
        // Clients disable the component here, so their Update never runs.
        enabled = HawkNetworking.HawkNetworkManager.DefaultInstance.IsServer();
        characterTrigger = GetComponent<WobblyPlayerCharacterTrigger>();
        time = Time.time;
    }

    void Update()
    {
        // Example: the last player leaves at t=20. If nobody returns, the scenes unload on the
        // first frame at or after t=30.
        if (characterTrigger.GetOverlappingPlayers().Count > 0)
        {
            time = Time.time;
        }
        else if (Time.time - time >= UnloadSceneSecondsWhenNoPlayers)
        {
            UnloadScene();
            enabled = false;
        }
    }

    void UnloadScene()
    {
        if (WorldManager.Instance)
        {
            for (int i = 0; i < sceneNames.Length; ++i)
            {
                WorldManager.Instance.UnloadSpecialScene(sceneNames[i]);
            }
        }
    }

    public void Wait()
    {
        time = Time.time;
    }

    public bool ContainsSceneName(string sceneName)
    {
        return System.Array.IndexOf(sceneNames, sceneName) != -1;
    }
}
