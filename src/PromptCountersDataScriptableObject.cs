/*
 * Maps each prompt counter type to the display data for its gameplay prompt. The asset holds four
 * entries assigned in the inspector, one for each counter type.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "PromptCountersData", menuName = "ScriptableObjects/Data/PromptCountersData", order = 1)]
public class PromptCountersDataScriptableObject : ScriptableObject
{
    #region Private Members

    [SerializeField]
    private GameplayCounterPromptDisplayData presentData;

    [SerializeField]
    private GameplayCounterPromptDisplayData snowmanData;

    [SerializeField]
    private GameplayCounterPromptDisplayData toxicWasteBarrelFedData;

    [SerializeField]
    private GameplayCounterPromptDisplayData candyCanesData;

    #endregion

    #region Public Functions

    /// <summary>
    /// Values outside the four listed cases fall through to null, and so do unassigned entries, so
    /// callers must handle null. MiscDataScriptableObject forwards this result unchanged.
    /// </summary>
    public GameplayCounterPromptDisplayData GetCounterData (PromptCounterType promptCounter)
    {
        switch (promptCounter)
        {
        case PromptCounterType.Present:            return presentData;
        case PromptCounterType.Snowman:            return snowmanData;
        case PromptCounterType.ToxicWasteBarrelsFed: return toxicWasteBarrelFedData;
        case PromptCounterType.CandyCanes:         return candyCanesData;
        }

        return null;
    }

    #endregion
}
