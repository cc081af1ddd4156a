/*
 * Shows or hides a set of minimap icons according to mission requirements.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Assertions;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

using UnityEngine.Events;

[Serializable]
public class WorldMissionCommonMissionMinimapIcon
{
    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;

    [SerializeField]
    private MinimapIcon[] minimapIcons;

    public void Check(bool bForceHide)
    {
        // Forced hiding wins. Otherwise the icons are shown only when every requirement is met,
        // and every requirement is evaluated; no requirements, or an empty array, shows them.
        bool bShow = !bForceHide;
        if (!bForceHide && requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                bShow &= requirements[i].IsRequirementsMet();
            }
        }

        if (minimapIcons != null)
        {
            for (int i = 0; i < minimapIcons.Length; i++)
            {
                minimapIcons[i].SetGlobalVisible(bShow);
            }
        }
    }
}
