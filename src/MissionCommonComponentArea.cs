/*
 * Applies a mission variable setter when a local player is in a trigger area, but only if every
 * requirement is met and the setter's mission is active.
 */
using UnityEngine;

public class MissionCommonComponentArea : MonoBehaviour
{
    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField] private MissionCommonVarSetter varSetter;
    [SerializeField] private MissionCommonComponentRequirement[] requirements;

    private void Awake()
    {
        // Players already overlapping at Awake raise no enter event, so they are handled here
        // before subscribing to later entries.
        foreach (PlayerCharacter playerCharacter in characterTrigger.GetOverlappingLocalPlayers())
        {
            OnLocalPlayerEnter(playerCharacter);
        }

        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
    }

    private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        // A null array skips the check and a single unmet requirement stops the method.
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                if (!requirements[i].IsRequirementsMet())
                {
                    return;
                }
            }
        }
        
        if (varSetter.IsMissionActive())
        {
            varSetter.Apply(true);
        }
    }
}
