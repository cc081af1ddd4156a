/*
 * Swaps the clothing on configured character customizers between two outfit sets, depending on
 * whether all mission requirements are met. The component subscribes to requirement changes while
 * enabled and waits in Start for persistent content to load before the first Check. After that it
 * reacts to changes only once loading is done. Check applies an outfit set only when the met state
 * differs from the last one applied.
 */
using System;
using UnityEngine;

[Serializable]
public class MissionCommonComponentChangeClothesData
{
    public CharacterCustomize characterCustomize;
    public CharacterSetClothesData clothingHat;
    public CharacterSetClothesData clothingTop;
    public CharacterSetClothesData clothingBottom;

    /// <summary>
    /// Skipped entirely when no customizer is assigned; otherwise hat, top and bottom are applied
    /// in that order.
    /// </summary>
    public void Apply()
    {
        if (characterCustomize)
        {
            clothingHat.ApplyClothing(characterCustomize);
            clothingTop.ApplyClothing(characterCustomize);
            clothingBottom.ApplyClothing(characterCustomize);
        }
    }
}

#pragma warning disable 109
public class MissionCommonComponentChangeClothes : MonoBehaviour
{
    [SerializeField] private MissionCommonComponentChangeClothesData[] requirementsNotMetClothing;
    [SerializeField] private MissionCommonComponentChangeClothesData[] requirementsMetClothing;
    [SerializeField] private MissionCommonComponentRequirement[] requirements;
        
    
    private bool bPreviousMet;
    /// <summary>
    /// Stays false until the first Check, so the first evaluation always applies an outfit even if
    /// it matches the default bPreviousMet of false.
    /// </summary>
    private bool bFirstSet;

    private void OnEnable()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].SetupVariableChangeCallback(OnChanged);
            }
        }
    }

    private void OnDisable()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].UnsetupVariableChangeCallback(OnChanged);
            }
        }
    }

    private void Start()
    {
        // The first Check runs through AwaitLoad once persistent content is loaded; OnChanged
        // ignores changes before that.
        UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(Check);
    }

    private void OnChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        if (UnitySingleton<PersistentContentManager>.Instance.IsLoaded())
        {
            Check();
        }
    }

    private void Check()
    {
        // With no requirements the condition counts as met, so the met clothing is applied.
        bool bCurrentMetCondition = true;

        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                if (!requirements[i].IsRequirementsMet())
                {
                    bCurrentMetCondition = false;
                    break;
                }
            }
        }

        // Already set data
        if (bFirstSet && bCurrentMetCondition == bPreviousMet)
        {
            return;
        }
        
        bFirstSet = true;
        // Example: a change from not met to met flips bPreviousMet and applies the met clothing,
        // and a later notification that is still met returns early above.
        bPreviousMet = bCurrentMetCondition;

        if (bCurrentMetCondition)
        {
            if (requirementsMetClothing != null)
            {
                for (int i = 0; i < requirementsMetClothing.Length; i++)
                {
                    requirementsMetClothing[i].Apply();
                }
            }
        }
        else
        {
            if (requirementsNotMetClothing != null)
            {
                for (int i = 0; i < requirementsNotMetClothing.Length; i++)
                {
                    requirementsNotMetClothing[i].Apply();
                }
            }
        }
    }
}
