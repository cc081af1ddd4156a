/*
 * Groups miscellaneous asset references: a ghost pet and a prompt-counters asset, whose lookup it
 * forwards.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "MiscData", menuName = "ScriptableObjects/Data/MiscData", order = 1)]
public class MiscDataScriptableObject : ScriptableObject
{
    #region Private Members

    [SerializeField]
    private Pet ghostPet;

    [SerializeField]
    private PromptCountersDataScriptableObject promptCountersData;

    #endregion

    #region Public Functions

    /// <summary>
    /// Delegates to the counters asset. If none is assigned it returns null, the same result an
    /// unknown counter type gives there.
    /// </summary>
    public GameplayCounterPromptDisplayData GetCounterData (PromptCounterType promptCounter)
    {
        if (promptCountersData)
        {
            return promptCountersData.GetCounterData (promptCounter);
        }

        return null;
    }

    public Pet GetGhostPet()
    {
        return ghostPet;
    }

    #endregion
}
