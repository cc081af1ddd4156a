/*
 * Links a pinata to mission progress and applause. Breaking it applies the mission variable when a
 * local player is inside the trigger, and every hit or break requests applause.
 */
using UnityEngine;

public class DressAsClownPinata : MonoBehaviour
{
    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField] private Pinata pinata;
    [SerializeField] private MissionCommonVarSetter varSetter;
    [SerializeField] private DressAsClownKidsRandomTalking kidsRandomTalking;

    private void Start()
    {
        pinata.onBroken += OnBroken;
        pinata.onHit += OnHit;

        // A pinata broken before this subscription is treated as breaking now.
        if (pinata.IsBroken())
        {
            OnBroken(pinata);
        }

        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
    }

    private void OnHit(Pinata hitPinata)
    {
        if (kidsRandomTalking)
        {
            kidsRandomTalking.ServerPlayApplause();
        }
    }

    private void OnBroken(Pinata pinata)
    {
        if (characterTrigger.ContainsLocalPlayers())
        {
            if (varSetter.IsMissionActive())
            {
                varSetter.Apply(true);
            }
        }

        if (kidsRandomTalking)
        {
            kidsRandomTalking.ServerPlayApplause();
        }
    }
    private void OnLocalPlayerEnter(PlayerCharacter character)
    {
        // Re-running OnBroken on entry lets a player who arrives after the break still get the
        // mission variable. It also requests applause again.
        if (pinata && pinata.IsBroken())
        {
            OnBroken(pinata);
        }
    }
}
