/*
 * Applies the mission variable when the whoopie cushion deflates while a local player is inside
 * the trigger, and asks for applause on every deflation.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class DressAsClownWhoopieCushion : MonoBehaviour
{
    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField] private WhoopieCushion whoopieCushion;
    [SerializeField] private MissionCommonVarSetter missionCommonSetter;
    [SerializeField] private DressAsClownKidsRandomTalking kidsRandomTalking;

    private void Start()
    {
        whoopieCushion.onDeflated += OnDeflated;
    }

    private void OnDeflated()
    {
        // A missing trigger skips the mission step, but applause is still requested.
        if (characterTrigger && characterTrigger.ContainsLocalPlayers())
        {
            if (missionCommonSetter.IsMissionActive())
            {
                missionCommonSetter.Apply(true);
            }
        }

        if (kidsRandomTalking)
        {
            kidsRandomTalking.ServerPlayApplause();
        }
    }
}
